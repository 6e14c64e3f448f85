/*
 * Builds one terminal wrapper per configured terminal, choosing the wrapper class from the
 * terminal's connection protocol, and keeps the wrappers in a static list for lookup by terminal.
 * InitTerminalFactory needs the settings from TerminalSettingsHandler to be loaded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BankTerminalConnector.Settings;
using BankTerminalConnector;
using BankTerminalConnector.Terminals;

namespace BankTerminalConnector
{
    public static class TerminalWrapperFactory
    {
        static List<ITerminalWrapper> terminalProvidersList = new List<ITerminalWrapper>();

        public static void InitTerminalFactory()
        {
            var settings = BankTerminalConnector.Settings.TerminalSettingsHandler.GetSettings();
            foreach (var term in settings.Terminals)
            {
                Type terminalType = null;
                if (term.ConnectionProtocol == Settings.TerminalConnectionProtocol.Printec)
                    terminalType = typeof(PosApiWrapper);

                if (term.ConnectionProtocol == TerminalConnectionProtocol.PrivatJson)
                    terminalType = typeof(JsonPrivatWrapper);

                if (term.ConnectionProtocol == Settings.TerminalConnectionProtocol.Emulator)
                    terminalType = typeof(TerminalEmulator);

                if (term.ConnectionProtocol == TerminalConnectionProtocol.CashAcceptor)
                    terminalType = typeof(CashAcceptor);

                Logger.Info(string.Format("Create terminal instance: {0} {1}", term.ConnectionProtocol, term.ConnectionString));

                // Each wrapper is constructed with its Terminal as the only argument; a protocol
                // outside the four checked leaves terminalType null, and CreateInstance throws.
                var wrapper = (ITerminalWrapper)Activator.CreateInstance(terminalType, term);
                terminalProvidersList.Add(wrapper);
            }
        }

        public static ITerminalWrapper GetTerminalHandler(BankTerminalConnector.Settings.Models.Terminal terminal)
        {
            // Returns null when no wrapper matches; a repeated InitTerminalFactory call appends a
            // second set, and the first match wins.
            return terminalProvidersList.FirstOrDefault(term => term.Terminal == terminal);
        }

    }
}
