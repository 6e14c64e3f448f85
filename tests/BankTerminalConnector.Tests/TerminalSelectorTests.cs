/*
 * Checks how TerminalSelector picks a terminal, and possibly a merchant, for a binding sign such
 * as a till name. With one terminal configured, that terminal is returned even when nothing is
 * bound to the sign, with a merchant only when one is bound. Among several terminals, one bound to
 * the sign comes before one that only has a bound merchant. Ties go to the cashier through the
 * view manager, and a cancelled choice or no match throws.
 */
using System;
using System.Collections.ObjectModel;
using BankTerminalConnector.Settings;
using BankTerminalConnector.Settings.Models;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// Terminal choice by binding sign (a cash register's or a payment type's name).
    /// </summary>
    public class TerminalSelectorTests
    {
        public TerminalSelectorTests()
        {
            TestContext.Init();
        }

        private static Terminal Term(string name, string binding, params string[] merchantBindings)
        {
            // The name doubles as the connection string. Each merchant id joins the terminal name
            // and its sign, for example "A-Каса 1", so ids differ across terminals.
            var terminal = new Terminal { Name = name, ConnectionString = name, BindingSign = binding, Merchants = new ObservableCollection<Merchant>() };
            foreach (string sign in merchantBindings)
            {
                terminal.Merchants.Add(new Merchant { Id = name + "-" + sign, BindingSign = sign });
            }
            return terminal;
        }

        private static void Configure(params Terminal[] terminals)
        {
            // Replaces the contents of the shared settings list in place, so the selector sees
            // exactly these terminals in this order.
            var settings = TerminalSettingsHandler.GetSettings().Terminals;
            settings.Clear();
            foreach (var terminal in terminals)
            {
                settings.Add(terminal);
            }
        }

        [Fact]
        public void SingleTerminalIsTakenWithItsBoundMerchant()
        {
            var only = Term("A", "Каса 2", "Каса 1");
            Configure(only);

            Assert.Equal((only, only.Merchants[0]), TerminalSelector.GetTerminalAndMerchant("Каса 1"));
            // With a single terminal, a sign it does not match still returns that terminal, only
            // without a merchant.
            Assert.Equal((only, (Merchant)null), TerminalSelector.GetTerminalAndMerchant("Каса 3"));
        }

        [Fact]
        public void BoundTerminalFirstThenTerminalWithBoundMerchant()
        {
            Terminal a = Term("A", "Каса 1"), b = Term("B", "", "Каса 2"), c = Term("C", "Каса 3", "Каса 2");
            Configure(a, b, c);

            Assert.Equal((a, (Merchant)null), TerminalSelector.GetTerminalAndMerchant("Каса 1"));
            // b and c both have a merchant bound to Каса 2. Without a view manager the call
            // returns b, the first of them configured.
            Assert.Equal((b, b.Merchants[0]), TerminalSelector.GetTerminalAndMerchant("Каса 2"));
            // Каса 1 matches only a, so no manual choice is needed; Каса 2 has two merchant
            // matches, so a manual choice is needed.
            Assert.False(TerminalSelector.NeedManualTerminalSelection("Каса 1"));
            Assert.True(TerminalSelector.NeedManualTerminalSelection("Каса 2"));
        }

        [Fact]
        public void CashierChoosesAmongTerminalsOrMerchantsWithTheSameBinding()
        {
            Terminal a = Term("A", "Каса 1"), b = Term("B", "Каса 1"), c = Term("C", "", "Каса 2"), d = Term("D", "", "Каса 2");
            Configure(a, b, c, d);
            // Choice is the index the fake view manager returns, here the second option. Shown
            // collects the names it was offered.
            var viewManager = new FakeViewManager { Choice = 1 };

            // a and b are both bound to Каса 1, and choice 1 takes b. For Каса 2 the merchants of
            // c and d are offered, and choice 1 takes d.
            Assert.Equal((b, (Merchant)null), TerminalSelector.GetTerminalAndMerchant("Каса 1", 1, viewManager));
            Assert.Equal((d, d.Merchants[0]), TerminalSelector.GetTerminalAndMerchant("Каса 2", 1, viewManager));
            // The offered names build up across both calls: A and B from the first, C and D from
            // the second.
            Assert.Equal(new[] { "A", "B", "C", "D" }, viewManager.Shown);
            viewManager.Choice = -1;
            // With a choice of -1, selection throws an Exception with this message instead of
            // returning a terminal.
            Assert.Equal("Термінал не обрано", Assert.Throws<Exception>(() => TerminalSelector.GetTerminalAndMerchant("Каса 1", 1, viewManager)).Message);
        }

        [Fact]
        public void NoTerminalForTheBindingIsAnError()
        {
            Configure(Term("A", "Каса 1"), Term("B", "", "Каса 2"));

            // With several terminals and nothing bound to Каса 3, the selector throws
            // OperationCanceledException.
            var error = Assert.Throws<OperationCanceledException>(() => TerminalSelector.GetTerminalAndMerchant("Каса 3"));
            Assert.Equal("Термінал для даної каси не знайдено", error.Message);
        }
    }
}
