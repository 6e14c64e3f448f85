/*
 * Picks the configured terminal, and optionally one of its merchants, for a binding sign that the
 * settings' BindingType ties to a cash register or a payment type. GetTerminalAndMerchant tries
 * fixed rules in order: a lone terminal, then terminals bound directly, then terminals holding a
 * bound merchant. A chooser popup is shown when several match and a view manager is given.
 * NeedManualTerminalSelection reports whether the merchant case is ambiguous.
 */
using BankTerminalConnector.Settings;
using BankTerminalConnector.Settings.Models;
using System;
using System.Linq;

namespace BankTerminalConnector
{
    public static class TerminalSelector
    {
        /// <summary>
        /// Read once when the class is initialized, so TerminalSettingsHandler.InitSettings must
        /// have run before TerminalSelector is first touched; otherwise this stays null and every
        /// call throws.
        /// </summary>
        static TerminalsSettings terminalsSettings = TerminalSettingsHandler.GetSettings();      

        public static (Terminal terminal, Merchant merchant) GetTerminalAndMerchant(string bindingSign, int number = 1, Resto.Front.Api.UI.IViewManager viewManager = null)
        {
            if (terminalsSettings == null)
                throw new Exception("Налаштування не зчитано");

            if (terminalsSettings.Terminals == null)
                throw new Exception("Не зчитано терміналів з налаштувань");

            // if only single terminal in json - ignore current terminals filter
            if (terminalsSettings.Terminals.Count() == 1)
            {
                // With a single terminal, its own BindingSign is not compared; only a merchant
                // match is looked for, and the merchant is null when none matches.
                var merch = terminalsSettings.Terminals[0].Merchants.FirstOrDefault(merch => merch.BindingSign == bindingSign);
                Logger.Info("Select only single terminal, merchant " + merch?.Name);
                return (terminalsSettings.Terminals[0], merch);
            }

            var filteredTerminalList = terminalsSettings.Terminals.Where(term => term.BindingSign == bindingSign);
            Logger.Info(string.Format("Finded terminals count {0} by filter {1}", filteredTerminalList.Count(), bindingSign));

            // Without a view manager, several direct matches fall through to the first-match rule
            // below, which returns the earliest one in configuration order.
            if(filteredTerminalList.Count() > 1 && viewManager !=null)
            {
                Logger.Info("UI terminal request");
                // The chooser lists names in the order of the filtered sequence, so the returned
                // index maps straight into its ToList; -1 means the popup closed without a choice.
                int selection = viewManager.ShowChooserPopup("Оберіть термінал", filteredTerminalList.Select(term => term.Name).ToList(), -1);
                if (selection == -1)
                    throw new Exception("Термінал не обрано");

                return (filteredTerminalList.ToList()[selection],null);
            }

            // для случая PaymentTypeBindingType.ByCashRegister, или если есть в конфиге 1 терминал без привязки, но со множ мерчанов, и привязка идет к мерчанту внутри него, поиск терминала для каждого мерчанта в которого есть привязка, и поиск мерчанта
            var filteredTermByMerchants = terminalsSettings.Terminals.Where(term => string.IsNullOrEmpty(term.BindingSign) &&
                                                            term.Merchants?.FirstOrDefault(m => m.BindingSign == bindingSign) != null);

            // Only terminals with no binding of their own count here, and the chosen terminal is
            // returned with its first merchant carrying the sign.
            if(filteredTermByMerchants.Count() >= 2 && viewManager != null)
            {
                Logger.Info("UI terminal request (merch)");
                int selection = viewManager.ShowChooserPopup("Оберіть термінал", filteredTermByMerchants.Select(term => term.Name).ToList(), -1);
                if (selection == -1)
                    throw new Exception("Термінал не обрано");

                var term = filteredTermByMerchants.ToList()[selection];
                return (term, term.Merchants.FirstOrDefault(m => m.BindingSign == bindingSign));
            }

            var boundTerminal = terminalsSettings.Terminals.FirstOrDefault(term => term.BindingSign == bindingSign);
            if (boundTerminal != null)
            {
                Logger.Info("Select binded terminal, without merchant");
                return (boundTerminal, null);
            }

            // Unlike the popup branch, this accepts a terminal even if it has its own BindingSign;
            // a null Merchants list passes the count test but then fails the merchant lookup.
            var terminalWithBoundMerchant = terminalsSettings.Terminals.FirstOrDefault(term => !(term.Merchants?.Count() == 0) &&
                                                            term.Merchants?.FirstOrDefault(merch => merch.BindingSign == bindingSign) != null);
            if (terminalWithBoundMerchant != null)
            {
                Logger.Info("Select terminal, with binded merchant");
                return (terminalWithBoundMerchant, terminalWithBoundMerchant.Merchants.FirstOrDefault(merch => merch.BindingSign == bindingSign));
            }

            throw new OperationCanceledException("Термінал для " + (terminalsSettings.BindingType == Settings.BindingType.ByPayment ? "даного типу оплати" : "даної каси") + " не знайдено");
        }
    
        public static bool NeedManualTerminalSelection(string bindingSign)
        {

            // Counts terminals holding a merchant bound to the sign, whatever their own binding;
            // for example, two terminals each with a merchant signed "5" give true, and one gives
            // false.
            if (terminalsSettings.Terminals.Where(term => !(term.Merchants?.Count() == 0) && 
            term.Merchants?.FirstOrDefault(merch => merch.BindingSign == bindingSign) != null).Count() > 1)
            {
                return true;
            }

            return false;
        }

    }
}
