using System.IO;
using System.Linq;
using TerminalServers;
using Xunit;
using static BankTerminalConnector.Tests.FrontHostRun;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The plug-in's jobs as the stand-in till loads and calls it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Start of the licence refusal; the asserts expect the terminal's serial number to follow
        /// it.
        /// </summary>
        private const string Licence = "Немає ліцензії для терміналу з серійним номером: ";

        [Fact]
        public void LoadWritesDefaultSettingsAndDatabaseAndUnloadReleasesThePlugin()
        {
            // No config is passed, so the plug-in starts in an empty folder. It must write default
            // settings there (a Printec terminal on COM7) and create Terminals.db.
            using (var till = new FrontHostRun())
            {
                Assert.Contains("plugin loaded: BankTerminalConnector.BankConnectorPlugin", till.Output);
                string menu = till.Do("menu");
                Assert.Contains("1. Банк Термінал - Перевірка зв'язку з терміналом", menu);
                Assert.Contains("3. Банк Термінал - Наступна відміна чеку без запиту на банк термінал", menu);
                string settings = File.ReadAllText(Path.Combine(till.ConfigFolder, "ECR-config.json"));
                Assert.Contains("\"ConnectionString\": \"COM7\"", settings);
                Assert.Contains("\"ConnectionProtocol\": \"Printec\"", settings);
                Assert.True(File.Exists(Path.Combine(till.ConfigFolder, "Terminals.db")));

                // Quit must give exit code 0; the update attempt at unload goes to NoUpdateServer
                // and must report that it could not start.
                Assert.Equal(0, till.Quit());
                Assert.Contains("Start update process not possible", till.Output);
            }
        }

        [Fact]
        public void LicenceRefusesCardPaymentAndTerminalMenusOnTheTerminalOfTheCashRegister()
        {
            // There is one terminal per cash register. The order opened on Каса 2 goes to the
            // Printec terminal, whose serial PRT00001 the refusal names. The chooser answers 0 and
            // 1 pick the emulator (SQKY-13678) and the Printec terminal, in the order they are
            // listed.
            string config = Config(false, Terminal("Emulator", "emulator", "Каса 1"), Terminal("Printec", "COM7", "Каса 2"));
            using (var till = new FrontHostRun(config))
            {
                till.Do("order 100 Каса 2");
                till.Do("add 1 Банковская карта");
                // The refusal comes from background work, so close is repeated until it is
                // printed; afterwards the order must still be open with its full sum.
                Assert.Contains("refused: " + Licence + "PRT00001", till.DoUntil("close 1", Licence));
                Assert.Contains("order 1: sum 100.00, Каса 2, open", till.Do("show 1"));

                Assert.Contains("refused: " + Licence + "SQKY-13678", till.Do("menu 1", "0"));
                Assert.Contains("refused: " + Licence + "PRT00001", till.Do("menu 2", "1"));
            }
        }

        [Fact]
        public void TerminalIsChosenByPaymentType()
        {
            // With ByPayment the card payment must reach the terminal whose binding sign is that
            // payment's type name, the emulator, even though the Printec terminal, bound to
            // "Готівка", is listed first.
            string config = ConfigWith(false, "ByPayment", "Банковская карта", Terminal("Printec", "COM7", "Готівка"), Terminal("Emulator", "emulator", "Банковская карта"));
            using (var till = new FrontHostRun(config))
            {
                till.Do("order 100");
                till.Do("add 1 Банковская карта");
                Assert.Contains("refused: " + Licence + "SQKY-13678", till.DoUntil("close 1", Licence));
            }
        }

        [Fact]
        public void CardPaymentAndRefundOnTheBanknoteAcceptor()
        {
            int port = TestContext.FreePort();
            using (var acceptor = CashAcceptorServer.Start(port, "Bearer s3cret"))
            using (var till = new FrontHostRun(Config(false, Terminal("CashAcceptor", "http://127.0.0.1:" + port, "", "Bearer s3cret"))))
            {
                till.Do("order 250");
                till.Do("add 1 Банковская карта");
                Assert.Contains("order 1 closed", till.Do("close 1"));
                Assert.Contains("order 1 refunded", till.Do("refund 1"));

                var requests = acceptor.GetRequests();
                Assert.StartsWith("POST /sell {\"amount\":250", requests[0]);
                Assert.StartsWith("POST /pay {\"amount\":250", requests[1]);
            }
        }

        [Fact]
        public void AddPingsTheTerminalAndTheMenuSkipsTheNextRefundOnly()
        {
            int port = TestContext.FreePort();
            // Pings are counted only after the order is opened, so pings sent at load or by the
            // order itself are left out, and adding the card payment must add exactly one.
            using (var terminal = PrivatTerminalServer.Start(port))
            using (var till = new FrontHostRun(Config(false, Terminal("PrivatJson", "127.0.0.1:" + port, "Каса 1"))))
            {
                till.Do("order 100");
                int pings = terminal.GetRequests().Count(r => r.Contains("PingDevice"));
                till.Do("add 1 Банковская карта");
                Assert.Equal(pings + 1, terminal.GetRequests().Count(r => r.Contains("PingDevice")));

                till.Do("menu 3");
                Assert.Contains("order 1 refunded", till.Do("refund 1"));
                Assert.DoesNotContain(terminal.GetRequests(), r => r.Contains("Refund"));
                Assert.Contains("refused:", till.Do("refund 1"));
                Assert.Contains(terminal.GetRequests(), r => r.Contains("Refund"));
            }
        }

        [Fact]
        public void BackgroundPaymentClosesTheOrderWithTheSlip()
        {
            // In background mode, adding the card payment must swap it for an external payment of
            // the same 100.00 and close the order on its own. That is why the fact waits for the
            // closing notice instead of sending close.
            using (var till = new FrontHostRun(Config(true, Terminal("Emulator", "emulator", "Каса 1"), Terminal("Printec", "COM7", "Каса 2"))))
            {
                till.Do("order 100");
                string added = till.Do("add 1 Банковская карта");
                Assert.Contains("till: payment Банковская карта 100.00 removed from order 1", added);
                Assert.Contains("till: external payment Банковская карта 100.00 added to order 1", added);

                string closed = till.WaitFor("Замовлення 1 оплачене і закрите");
                // AppendLine in FrontHostRun uses the platform's line ending, so carriage returns
                // are removed before matching a text that spans two lines.
                Assert.Contains("--- slip ---\nЕКВАЙЕР: Райффайзен Банк", closed.Replace("\r", ""));
                Assert.Contains("RRN: 505812012106", closed);
                Assert.Contains("order 1 closed", closed);
            }
        }

        [Fact]
        public void DeclinedBackgroundPaymentDeletesTheExternalItem()
        {
            // A Printec terminal with no cash register binding and an order of 0 must end in a
            // declined background payment; the order stays open and its external item is deleted.
            using (var till = new FrontHostRun(Config(true, Terminal("Printec", "COM7", ""))))
            {
                till.Do("order 0");
                till.Do("add 1 Банковская карта");
                till.WaitFor("WARNING Банківський термінал: Замовлення 1 не було оплачене на терміналі, платіж видалено");
                string order = till.Do("show 1");
                Assert.Contains("open", order);
                Assert.DoesNotContain("payment", order);
            }
        }

        [Fact]
        public void CashierBillPaysOnTheTerminal()
        {
            // The cashier's bill asks a yes/no question first; "так" goes in as the answer on the
            // next input line, and the order must then close with an external card payment.
            using (var till = new FrontHostRun(Config(true, Terminal("Emulator", "emulator", "Каса 1"))))
            {
                till.Do("order 100");
                Assert.Contains("POPUP YESNO Оплатити картою: Оплата на термінал?", till.Do("bill 1", "так"));
                till.WaitFor("Замовлення 1 оплачене і закрите");
                Assert.Contains("payment Банковская карта 100.00 external", till.Do("show 1"));
            }
        }

        [Fact]
        public void AnEarlierExternalPaymentIsChargedAgainWithTheNewOne()
        {
            // The waiter's payment waits three seconds before the terminal is asked, so its
            // external item is still on the open order when the cashier bills and pays by card.
            using (var till = new FrontHostRun(Config(true, Terminal("Emulator", "emulator", "Каса 1"))))
            {
                till.Do("order 100");
                till.Do("add 1 Банковская карта 2");
                till.Do("waiterbill 1");
                // The offset is taken after the waiter's external item appears, so the next wait
                // must find a second external item added by the cashier's card payment.
                int from = till.WaitFor("till: external payment Банковская карта 100.00 added to order 1").Length;
                till.Do("bill 1", "так");
                Assert.Contains("till: external payment Банковская карта 100.00 added to order 1", till.WaitFor("till: external payment", from).Substring(from));
                Assert.Contains("till: external payment Банковская карта 100.00 added to order 1", till.Do("add 1 Банковская карта 100"));
            }
        }

        [Fact]
        public void BillWithNoTerminalForTheCashRegisterIsReported()
        {
            // Both terminals are bound to Каса 2 while the order is opened without naming a
            // register. The waiter's bill and then the cashier's bill must each print the
            // not-found notice, and the second wait starts after the first notice.
            using (var till = new FrontHostRun(Config(true, Terminal("Emulator", "emulator", "Каса 2"), Terminal("Printec", "COM7", "Каса 2"))))
            {
                till.Do("order 100");
                till.Do("add 1 Банковская карта 2");
                till.Do("waiterbill 1");
                int from = till.WaitFor("NOTIFY Банківський термінал: Термінал для даної каси не знайдено").Length;
                till.Do("bill 1", "так");
                till.WaitFor("NOTIFY Банківський термінал: Термінал для даної каси не знайдено", from);
            }
        }

        [Fact]
        public void WaiterBillKeepsTheResultAndSlipAndThePaymentScreenFindsIt()
        {
            using (var till = new FrontHostRun(Config(true, Terminal("Emulator", "emulator", "Каса 1"))))
            {
                till.Do("order 100");
                till.Do("add 1 Готівка 40");
                till.Do("add 1 Банковская карта 2");
                till.Do("waiterbill 1");
                string closed = till.WaitFor("Замовлення 1 оплачене і закрите");
                Assert.Contains("RRN: 505812012106", closed);
                // Cash of 40 against the sum of 100 leaves 60.00, which is the amount of the
                // external card payment the waiter's bill must add.
                Assert.Contains("till: external payment Банковская карта 60.00 added to order 1", closed);

                // The payment screen of the paid order must find the saved slip; a second order
                // paid only in cash has no slip, so its payment screen shows an error.
                Assert.Contains("POPUP OK Транзакцію знайдено: ЕКВАЙЕР: Райффайзен Банк", till.Do("payscreen 1"));
                till.Do("order 50");
                till.Do("add 2 Готівка");
                Assert.Contains("POPUP ERROR Оплачену транзакцію на терміналі не знайдено", till.Do("payscreen 2"));
            }
        }

        [Fact]
        public void CloseGuardRefusesAnOrderWithAFailedTerminalPayment()
        {
            // The item is deleted only when its type's name equals the setting, so with a name
            // fragment the declined payment stays on the order.
            using (var till = new FrontHostRun(ConfigWith(true, "ByCashRegister", "Банковская", Terminal("Printec", "COM7", ""))))
            {
                till.Do("order 0");
                till.Do("add 1 Банковская карта");
                till.WaitFor("не було оплачене на терміналі");
                // Closing must be refused while the declined card item is still on the order.
                Assert.Contains("refused: Дана оплаата на терміналі не пройшла! Не можна її оплатити", till.Do("close 1"));
            }
        }

        [Fact]
        public void ShiftCloseMakesAZReportOnEveryTerminal()
        {
            // Nothing in this fact listens on the port, so the PrivatJson terminal cannot answer.
            // The Printec terminal must get CLOSE_DAY, and exactly one report-not-printed error
            // must appear.
            int port = TestContext.FreePort();
            using (var till = new FrontHostRun(Config(false, Terminal("Printec", "COM7", "Каса 1"), Terminal("PrivatJson", "127.0.0.1:" + port, "Каса 2"))))
            {
                string closing = till.Do("closesession", "так");
                Assert.Contains("POS API CLOSE_DAY on COM7", closing);
                Assert.Single(closing.Split('\n').Where(l => l.StartsWith("POPUP ERROR Звіт на банківському терміналі не роздрукований")));
            }
        }

        [Fact]
        public void SecondPaymentSystemClosesTheOrderThroughTheChequeTaskProcessor()
        {
            // Uses the default settings; paying with "Банковская карта 2" must close the order,
            // with BeforeDoCheckAction logged ahead of AfterDoCheckAction.
            using (var till = new FrontHostRun())
            {
                till.Do("order 100");
                till.Do("add 1 Банковская карта 2");
                string closed = till.Do("close 1");
                Assert.Contains("order 1 closed", closed);
                Assert.True(closed.IndexOf("INFO BeforeDoCheckAction") < closed.IndexOf("INFO AfterDoCheckAction"));
            }
        }
    }
}
