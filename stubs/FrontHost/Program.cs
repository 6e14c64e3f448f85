// Stand-in for the Syrve POS (iikoFront) till, not the till's code: loads the plug-in the way the
// till does and drives it with commands read from standard input, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;

static class Io
{
    static readonly object Gate = new object();
    public static TextReader In;

    public static void Say(string line)
    {
        lock (Gate)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    public static string Read()
    {
        lock (In)
        {
            return In.ReadLine();
        }
    }

    public static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    public static bool TryMoney(string s, out decimal d) =>
        decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d);

    // The message of what the plug-in threw, without reflection or task wrappers.
    public static string Msg(Exception e)
    {
        while ((e is TargetInvocationException || e is TypeInitializationException || e is AggregateException) && e.InnerException != null)
        {
            e = e.InnerException;
        }
        return e.Message;
    }
}

static class Program
{
    public static readonly ViewManager View = new ViewManager();
    public static readonly Dummy Printer = new Dummy();
    static readonly Dummy user = new Dummy();
    static Till till;
    static Notifications notes;
    static IFrontPlugin plugin;

    static int Main(string[] args)
    {
        var utf8 = new UTF8Encoding(false);
        Console.OutputEncoding = utf8;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Io.In = new StreamReader(Console.OpenStandardInput(), utf8);
        if (args.Length != 1)
        {
            Io.Say("usage: FrontHost.exe <config folder>");
            return 2;
        }
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Io.Say("ERROR unhandled: " + (e.ExceptionObject as Exception)?.Message);
        Reset();
        PluginContext.Log = new Log();
        PluginContext.Integration = new Integration(args[0]);
        try
        {
            var type = Assembly.Load("BankTerminalConnector").GetExportedTypes()
                .First(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t));
            plugin = (IFrontPlugin)Activator.CreateInstance(type);
            Io.Say("plugin loaded: " + type.FullName);
        }
        catch (Exception e)
        {
            Io.Say("plugin load failed: " + Io.Msg(e));
            Reset();
        }
        Io.Say("# ready");
        string line;
        while ((line = Io.Read()?.Trim()) != null && line.ToLowerInvariant() != "quit")
        {
            int space = line.IndexOf(' ');
            var word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (word.Length == 0)
            {
                continue;
            }
            try
            {
                Run(word, rest);
            }
            catch (Exception e)
            {
                Io.Say("refused: " + Io.Msg(e));
            }
            Io.Say($"# {word} done");
        }
        try
        {
            plugin?.Dispose();
        }
        catch (Exception e)
        {
            Io.Say("refused: " + Io.Msg(e));
        }
        Io.Say("# quit done");
        Environment.Exit(0);
        return 0;
    }

    // A fresh till; after a failed load the till runs without what the plug-in registered.
    static void Reset()
    {
        PluginContext.Operations = till = new Till { Close = Close };
        PluginContext.Notifications = notes = new Notifications();
    }

    static void Run(string word, string rest)
    {
        int space = rest.IndexOf(' ');
        var first = space < 0 ? rest : rest.Substring(0, space);
        var tail = space < 0 ? "" : rest.Substring(space + 1).Trim();
        Order order = null;
        if (new[] { "add", "close", "refund", "bill", "waiterbill", "payscreen", "show" }.Contains(word))
        {
            lock (Till.Lock)
            {
                order = till.Orders.FirstOrDefault(o => o.Number.ToString() == first);
            }
            if (order == null)
            {
                Io.Say("no order " + first);
                return;
            }
        }
        var menu = word == "menu" ? till.MenuButtons : till.ScreenButtons;
        var buttons = Till.Copy(menu);
        switch (word)
        {
            case "order":
                var pos = tail.Length == 0 ? till.Points[0] : till.Points.FirstOrDefault(p => p.Name == tail);
                if (!Io.TryMoney(first, out var sum) || pos == null)
                {
                    Io.Say("usage: order <sum> [Каса 1|Каса 2]");
                    return;
                }
                lock (Till.Lock)
                {
                    var o = new Order { Number = till.Orders.Count + 1, Sum = sum, Pos = pos };
                    till.Orders.Add(o);
                    Io.Say($"order {o.Number} created: sum {Io.Money(sum)}, {pos.Name}");
                }
                break;
            case "add":
                Add(order, tail);
                break;
            case "close":
                Close(order, false);
                break;
            case "refund":
                foreach (Payment p in till.Snap(order).Payments)
                {
                    till.SystemOf(p.Type)?.ReturnPayment(p.Sum, order.Id, p.Type.Id, Guid.NewGuid(), order.Pos, user, Printer, View, p.Context);
                }
                PrintSlips(order);
                Io.Say($"order {order.Number} refunded");
                break;
            case "bill":
            case "waiterbill":
                Notifications.Raise(notes.BeforeOrderBill, (till.Snap(order), user, till, word == "bill" ? View : null));
                Io.Say($"bill for order {order.Number} printed");
                break;
            case "menu" when first.Length == 0:
                Io.Say(buttons.Count == 0 ? "no menu buttons" : "menu:");
                for (int i = 0; i < buttons.Count; i++)
                {
                    Io.Say($"  {i + 1}. {buttons[i].caption}");
                }
                break;
            case "menu":
            case "payscreen":
                int n = word == "payscreen" ? 1 : int.TryParse(first, out var k) ? k : 0;
                if (n < 1 || n > buttons.Count)
                {
                    Io.Say($"no {word} button {(word == "menu" ? first : "")}".TrimEnd());
                    return;
                }
                Io.Say("pressed: " + buttons[n - 1].caption);
                buttons[n - 1].press(order == null ? null : till.Snap(order));
                break;
            case "closesession":
                Notifications.Raise(notes.CafeSessionClosing, (Printer, View));
                Io.Say("session closed");
                break;
            case "show":
                lock (Till.Lock)
                {
                    Io.Say($"order {order.Number}: sum {Io.Money(order.Sum)}, {order.Pos.Name}, {(order.Closed ? "closed" : "open")}");
                    foreach (var p in order.Payments)
                    {
                        Io.Say($"  payment {p.Type.Name} {Io.Money(p.Sum)} {(p.IsExternal ? "external" : "not external")}");
                    }
                }
                break;
            case "sleep":
                Thread.Sleep(int.TryParse(first, out var ms) ? ms : 1000);
                break;
            default:
                Io.Say("unknown command: " + word);
                break;
        }
    }

    static PayType TypeNamed(string name) => till.Types.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    // "add": the whole text is a type name, or a type name and a sum.
    static void Add(Order o, string text)
    {
        var type = TypeNamed(text);
        decimal? sum = null;
        int space = text.LastIndexOf(' ');
        if (type == null && space > 0 && Io.TryMoney(text.Substring(space + 1), out var s))
        {
            type = TypeNamed(text.Substring(0, space));
            sum = s;
        }
        if (type == null)
        {
            Io.Say("unknown payment type: " + text);
            return;
        }
        Payment item;
        IOrder before;
        lock (Till.Lock)
        {
            if (o.Closed)
            {
                Io.Say($"order {o.Number} is closed");
                return;
            }
            before = till.Snap(o);
            item = new Payment { Type = type, Sum = sum ?? o.Sum - o.Payments.Sum(p => p.Sum) };
            o.Payments.Add(item);
            Io.Say($"payment {type.Name} {Io.Money(item.Sum)} added to order {o.Number}");
        }
        try
        {
            till.SystemOf(type)?.OnPaymentAdded(before, item, user, till, Printer, View, item.Context);
        }
        catch (Exception e)
        {
            Io.Say("refused: " + Io.Msg(e));
            lock (Till.Lock)
            {
                if (o.Payments.Remove(item))
                {
                    Io.Say($"payment {type.Name} {Io.Money(item.Sum)} removed from order {o.Number}");
                }
            }
        }
    }

    // Closing an order: a refusal is printed, or thrown when the plug-in asked for it (PayOrder).
    static void Close(Order o, bool rethrow)
    {
        lock (Till.Lock)
        {
            if (o.Closed && rethrow)
            {
                throw new InvalidOperationException($"Order {o.Number} is already closed");
            }
            if (o.Closed)
            {
                Io.Say($"order {o.Number} is already closed");
                return;
            }
        }
        try
        {
            var snap = till.Snap(o);
            foreach (Payment p in snap.Payments)
            {
                till.SystemOf(p.Type)?.Pay(p.Sum, snap, p, Guid.NewGuid(), o.Pos, user, till, Printer, View, p.Context);
            }
            Notifications.Raise(notes.BeforeDoCheque, (till.Snap(o), till, View));
            var register = new Dummy();
            Till.Copy(till.ChequeProcessors).ForEach(c => c.BeforeDoCheckAction(new ChequeTask(), register, new CashRegisterChequeExtensions(), View));
            PrintSlips(o);
            Till.Copy(till.ChequeProcessors).ForEach(c => c.AfterDoCheckAction(new ChequeTask(), new PostResult(), register, View));
        }
        catch (Exception e) when (!rethrow)
        {
            Io.Say("refused: " + Io.Msg(e));
            return;
        }
        lock (Till.Lock)
        {
            o.Closed = true;
            Io.Say($"order {o.Number} closed");
        }
    }

    static void PrintSlips(Order o)
    {
        foreach (var cheque in Notifications.Raise(notes.CashChequePrinting, o.Id).Where(c => c?.AfterCheque != null))
        {
            Io.Say("--- slip ---");
            cheque.AfterCheque.Elements().ToList().ForEach(e => Io.Say(e.Value));
            Io.Say("--- end of slip ---");
        }
    }
}
