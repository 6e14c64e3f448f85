// Stand-in for Printec's POSNET.DLL (CardPay.PosApi) that answers as a terminal would, with no
// serial port; not Printec's code. PAYMENT/RETURN: posReceive gives MESSAGE once, then the answer;
// after that (or with nothing sent) TIMEOUT at once. BREAK -> BREAK; REVERSAL -> DECLINE "40".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CardPay
{
    public class PosApi
    {
        public enum Action { PAYMENT, RETURN, REVERSAL, BALANCE, CLOSE_DAY, REPORT, TEST, BREAK }

        public enum Response { CONFIRM, DECLINE, BREAK, TIMEOUT, MESSAGE, IDENTIFIER, ERROR }

        public class Param
        {
            public string name;
            public string value;
        }

        public const string POS_AMOUNT = "POS_AMOUNT", POS_CURRENCY = "POS_CURRENCY",
            POS_TRANS_CODE = "POS_TRANS_CODE", POS_REPORT = "POS_REPORT",
            POS_MERCHANT_ID = "POS_MERCHANT_ID", POS_TRANS_ID = "POS_TRANS_ID",
            POS_TRANS_RECEIPT = "POS_TRANS_RECEIPT", POS_TRANS_APPROVAL = "POS_TRANS_APPROVAL",
            POS_DATE_TIME = "POS_DATE_TIME", POS_CARD_PAN = "POS_CARD_PAN",
            POS_TERMINAL_ID = "POS_TERMINAL_ID", POS_PRINT = "POS_PRINT",
            POS_TRANS_STATUS = "POS_TRANS_STATUS", POS_STATUS = "POS_STATUS",
            POS_MESSAGE = "POS_MESSAGE";

        private const string Tid = "PRT00001", Pan = "516875******1234";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Random Rnd = new Random();
        private static long seq = DateTime.Now.Ticks / 10000000 % 100000 * 10;

        private readonly Dictionary<string, string> req = new Dictionary<string, string>();
        private Dictionary<string, string> ans = new Dictionary<string, string>(), next;
        private Response code;
        private bool open, msg;
        private long balance, total;
        private int count;

        public bool posOpen(string name, string log)
        {
            return open = !string.IsNullOrWhiteSpace(name);
        }

        public bool posClose()
        {
            open = false;
            next = null;
            req.Clear();
            return true;
        }

        public bool posSet(string param, string val)
        {
            if (open && param != null)
            {
                req[param] = val;
            }
            return open && param != null;
        }

        public string posGet(string param)
        {
            string v;
            return param != null && ans.TryGetValue(param, out v) ? v : null;
        }

        public List<Param> posGetAll()
        {
            return ans.Select(kv => new Param { name = kv.Key, value = kv.Value }).ToList();
        }

        public bool posSend(Action action)
        {
            if (!open)
            {
                return false;
            }
            next = new Dictionary<string, string> { { POS_TERMINAL_ID, Tid } };
            code = Handle(action, next);
            msg = action == Action.PAYMENT || action == Action.RETURN;
            req.Clear();
            return true;
        }

        public Response posReceive(int timeoutMs)
        {
            if (next == null)
            {
                return Response.TIMEOUT;
            }
            if (msg)
            {
                msg = false;
                ans = new Dictionary<string, string> { { POS_MESSAGE, "Вставте картку" } };
                return Response.MESSAGE;
            }
            ans = next;
            next = null;
            return code;
        }

        private Response Handle(Action action, Dictionary<string, string> a)
        {
            bool pay = action == Action.PAYMENT;
            long amount;
            if (pay || action == Action.RETURN || action == Action.BALANCE)
            {
                a[POS_CURRENCY] = Req(POS_CURRENCY, "980");
                a[POS_MERCHANT_ID] = Req(POS_MERCHANT_ID, "1");
            }
            switch (action)
            {
                case Action.PAYMENT:
                case Action.RETURN:
                    if (!long.TryParse(Req(POS_AMOUNT, ""), NumberStyles.None, Inv, out amount) || amount == 0)
                    {
                        return Decline(a, "Невірна сума", "13");
                    }
                    long n = ++seq;
                    DateTime now = DateTime.Now;
                    string rrn = now.ToString("yyMMdd", Inv) + (n % 1000000).ToString("D6");
                    string auth = Rnd.Next(1000000).ToString("D6");
                    balance += pay ? amount : -amount;
                    total += pay ? amount : -amount;
                    count++;
                    a[POS_AMOUNT] = amount.ToString();
                    a[POS_TRANS_ID] = n.ToString();
                    a[POS_TRANS_RECEIPT] = (n % 1000000).ToString();
                    a[POS_TRANS_CODE] = rrn;
                    a[POS_TRANS_APPROVAL] = auth;
                    a[POS_DATE_TIME] = now.ToString("yyyyMMddHHmmss", Inv);
                    a[POS_CARD_PAN] = Pan;
                    a[POS_PRINT] = string.Join("\r\n", pay ? "ОПЛАТА" : "ПОВЕРНЕННЯ",
                        "СУМА: " + Uah(amount), "КАРТКА: " + Pan, "RRN: " + rrn, "КОД АВТ.: " + auth);
                    return Response.CONFIRM;
                case Action.BALANCE:
                    a[POS_AMOUNT] = balance.ToString(Inv);
                    return Response.CONFIRM;
                case Action.REPORT:
                case Action.CLOSE_DAY:
                    bool z = action == Action.CLOSE_DAY;
                    a[POS_PRINT] = string.Join("\r\n", z ? "Z-ЗВІТ" : "X-ЗВІТ", "ТЕРМІНАЛ: " + Tid,
                        "ОПЕРАЦІЙ: " + count, "СУМА: " + Uah(total));
                    if (z)
                    {
                        count = 0;
                        total = 0;
                    }
                    return Response.CONFIRM;
                case Action.TEST:
                    return Response.CONFIRM;
                case Action.BREAK:
                    a.Clear();
                    return Response.BREAK;
            }
            return Decline(a, "Операція не підтримується", "40");
        }

        private static Response Decline(Dictionary<string, string> a, string text, string status)
        {
            a.Clear();
            a[POS_TRANS_STATUS] = text;
            a[POS_STATUS] = status;
            return Response.DECLINE;
        }

        private string Req(string key, string def)
        {
            string v;
            return req.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : def;
        }

        private static string Uah(long minor)
        {
            return (minor / 100m).ToString("0.00", Inv) + " UAH";
        }
    }
}
