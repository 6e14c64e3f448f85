/*
 * Receipt and transaction fields of a terminal response, nearly all strings; CardExpiryDate is a
 * long and Time a nullable DateTimeOffset, so a response may carry no time at all.
 */
using System;

namespace BankTerminalConnector
{
    public interface IChequeRespose
    {
        string ApprovalCode { get; set; }

        string CaptureReference { get; set; }


        long CardExpiryDate { get; set; }

        string CardHolderName { get; set; }
        string Date { get; set; }
        string Discount { get; set; }

        string HstFld63Sf89 { get; set; }
        string InvoiceNumber { get; set; }
        string IssuerName { get; set; }
        string Merchant { get; set; }

        string Pan { get; set; }


        string PosConditionCode { get; set; }

        string PosEntryMode { get; set; }

        string ProcessingCode { get; set; }

        string Receipt { get; set; }

        string Rrn { get; set; }

        string RrnExt { get; set; }

        string TerminalId { get; set; }

        Nullable<DateTimeOffset> Time { get; set; }

        string Track1 { get; set; }

        string SignVerif { get; set; }
        string TxnType { get; set; }

        string TrnStatus { get; set; }
        string Adv { get; set; }
        string Adv2P { get; set; }
        string BankAcquirer { get; set; }
        string PaymentSystem { get; set; }
        string SubMerchant { get; set; }

    }

}
