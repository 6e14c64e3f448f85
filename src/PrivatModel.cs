/*
 * Builds the JSON messages sent to the terminal and reads the terminal's answers back into the
 * same type. The static factories set Method and, for identify, balance, purchase and refund
 * requests, a Params object. Serialize and TryDeserializeJson share one settings object, so names
 * are camel-cased the same way in both directions and null properties are never written. Answers
 * that Json.NET cannot parse are logged and reported as a false return rather than an exception.
 * Params carries both the few fields of a request and the many slip fields that a payment answer
 * fills.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace BankTerminalConnector
{
    /// <summary>
    /// One message of PrivatBank's JSON protocol (cash register mode): the request sent to the
    /// terminal and the answer, which echoes method and step and adds params and the error flag.
    /// </summary>
    public class PrivatModel
    {
        /// <summary>
        /// Camel-casing maps MerchantId to merchantId and ErrorDescription to errorDescription.
        /// Ignoring nulls keeps unset Params fields, Error and ErrorDescription out of every
        /// request built here.
        /// </summary>
        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public PrivatModel()
        {
        }

        public PrivatModel(Method method, Params parameters = null)
        {
            Method = method;
            Params = parameters;
        }

        /// <summary>
        /// Written as the enum member's name, for example "PingDevice", not as a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Method Method { get; set; }

        /// <summary>
        /// An int is never null, so every request built here is sent with step 0.
        /// </summary>
        public int Step { get; set; }

        public Params Params { get; set; }

        /// <summary>
        /// Set only in answers: true when the terminal or the bank refused the operation.
        /// </summary>
        public bool? Error { get; set; }

        public string ErrorDescription { get; set; }

        public static PrivatModel GetPingModel()
        {
            return new PrivatModel(Method.PingDevice);
        }

        public static PrivatModel GetIdentityModel()
        {
            return new PrivatModel(Method.ServiceMessage, new Params { MsgType = "identify" });
        }

        public static PrivatModel GetBalanceModel(string merchantId)
        {
            // A missing merchant id is sent as "0", as in the pay and refund models.
            return new PrivatModel(Method.GetBalance, new Params { MerchantId = merchantId ?? "0" });
        }

        public static PrivatModel GetPayModel(decimal sum, string merchantId)
        {
            // Discount is an empty string, not null, so it is still written as "discount":"".
            return new PrivatModel(Method.Purchase, new Params { Amount = FormatAmount(sum), Discount = "", MerchantId = merchantId ?? "0" });
        }

        public static PrivatModel GetRefundModel(decimal sum, string rrn, string merchantId)
        {
            // The same fields as a purchase, plus the RRN of the transaction being refunded. A
            // null rrn is simply left out of the JSON.
            return new PrivatModel(Method.Refund, new Params { Amount = FormatAmount(sum), Discount = "", MerchantId = merchantId ?? "0", Rrn = rrn });
        }

        public static string Serialize(PrivatModel model)
        {
            return JsonConvert.SerializeObject(model, serializerSettings);
        }

        public static bool TryDeserializeJson(string json, out PrivatModel result)
        {
            try
            {
                // The JSON text null gives a null result without an exception.
                result = JsonConvert.DeserializeObject<PrivatModel>(json, serializerSettings);
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught; other exceptions from Json.NET reach the caller.
                Logger.Warn("Deserialize error: " + ex.Message);
                result = null;
            }
            // Returns false on a parse error and on a null result alike.
            return result != null;
        }

        private static string FormatAmount(decimal sum)
        {
            // Always two decimals with a dot, whatever the machine's culture: 1234.5m gives
            // "1234.50" and 12m gives "12.00".
            return sum.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The params of a request or an answer; an answer to a payment carries the slip's fields.
    /// </summary>
    public class Params : IChequeRespose, IAmountable, IErrorable
    {
        public string MsgType { get; set; }
        public string MerchantId { get; set; }

        /// <summary>
        /// In the answer to GetTerminalInfo: the terminal's serial number.
        /// </summary>
        public string Version { get; set; }

        public string Amount { get; set; }
        public string ResponseCode { get; set; }
        public string ApprovalCode { get; set; }
        public string CaptureReference { get; set; }
        /// <summary>
        /// A zero expiry date is left out when serializing.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long CardExpiryDate { get; set; }
        public string CardHolderName { get; set; }
        public string Date { get; set; }
        public string Discount { get; set; }
        public string HstFld63Sf89 { get; set; }
        public string InvoiceNumber { get; set; }
        public string IssuerName { get; set; }
        public string Merchant { get; set; }
        public string Pan { get; set; }
        public string PosConditionCode { get; set; }
        public string PosEntryMode { get; set; }
        public string ProcessingCode { get; set; }
        public string Receipt { get; set; }
        public string Rrn { get; set; }
        public string RrnExt { get; set; }
        public string TerminalId { get; set; }
        public DateTimeOffset? Time { get; set; }
        public string Track1 { get; set; }
        public string SignVerif { get; set; }
        public string TxnType { get; set; }
        public string TrnStatus { get; set; }
        public string Adv { get; set; }
        /// <summary>
        /// The explicit name gives the key adv2p, where camel-casing the property name would give
        /// adv2P.
        /// </summary>
        [JsonProperty("adv2p")]
        public string Adv2P { get; set; }
        public string BankAcquirer { get; set; }
        public string PaymentSystem { get; set; }
        public string SubMerchant { get; set; }
    }
}
