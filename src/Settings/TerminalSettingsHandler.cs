/*
 * Loads the terminal configuration from a JSON file once and keeps it in static state for the rest
 * of the plugin. InitSettings either writes the built-in default object to disk and uses it, or
 * deserializes the existing file, then copies its binding type into TerminalBindingFlag.
 * GetSettings hands out that same object, so InitSettings must run first or callers get null.
 */
using System;
using System.IO;
using BankTerminalConnector.Settings.Models;
using Newtonsoft.Json;
using System.Collections.ObjectModel;


namespace BankTerminalConnector.Settings
{
    public static class TerminalSettingsHandler
    {  
        /// <summary>
        /// Reflects the binding type from the last successful InitSettings; before that it reports
        /// ByCashRegister.
        /// </summary>
        public static BindingType TerminalBindingFlag { get { return _terminalBindingFlag; } }

        public static string configName = "ECR-config.json";
        private static TerminalsSettings settings = null;
        private static BindingType _terminalBindingFlag = BindingType.ByCashRegister;
        private static string defaultSettingsJson = @"{
          ""BindingType"": ""ByCashRegister"",
          ""BackgroundPayment"":false,
          ""PaymentNameInSyrveForBackgroundPay"":""Банковская карта"",
          ""PaymentNameInWaiter"":""Банковская карта 2"",
          ""Terminals"": [
            {
              ""ConnectionType"": ""COM"",
              ""ConnectionString"": ""COM7"",
              ""BindingSign"": """",
              ""Merchants"": []
            }
          ]
        }";

        /// <summary>
        /// When the config file is missing, settings is set to this very object, so edits made
        /// through GetSettings also change what GetDefaultSettingsJson serializes.
        /// </summary>
        public static TerminalsSettings defaultSettingsObject = new TerminalsSettings()
        {
            BackgroundPayment = false,
            AskOnBill = false,
            BindingType = BindingType.ByCashRegister,
            PaymentNameInSyrveForBackgroundPay = "Банковская карта",
            PaymentNameInWaiter = "Банковская карта 2",
            Terminals = new ObservableCollection<Terminal>
            {
                new Terminal {
                ConnectionType = ConnectionType.COM,
                ConnectionString = "COM7",
                ConnectionProtocol = TerminalConnectionProtocol.Printec,
                BindingSign = "",
                Merchants = new ObservableCollection<Merchant>()
                }
            }
        };

        public static string GetDefaultSettingsJson()
        {
            defaultSettingsJson = JsonConvert.SerializeObject(defaultSettingsObject, Formatting.Indented);
            return defaultSettingsJson;
        }

        public static void InitSettings(string pathToConfigFolder)
        {
            try
            {
                string pathToConfig = Path.Combine(pathToConfigFolder, configName);

                // A missing file is created and the in-memory default is used directly; the new
                // file is read below but not parsed, because settings is already set.
                if (!File.Exists(pathToConfig))
                {                    
                    StreamWriter writer = File.CreateText(pathToConfig);
                    defaultSettingsJson = GetDefaultSettingsJson();
                    settings = defaultSettingsObject;
                    writer.Write(defaultSettingsJson);
                    writer.Flush();
                    writer.Close();
                }

                var json = File.ReadAllText(pathToConfig);
                // Because of this check, a second InitSettings call does not reload the file once
                // settings is set.
                if (settings == null)
                {
                    settings = JsonConvert.DeserializeObject<TerminalsSettings>(json);
                }

                _terminalBindingFlag = settings.BindingType;
            }
            catch (Exception ex)
            {
                // Any failure, including a file that deserializes to null, reaches callers as a
                // plain Exception that carries only the original message.
                throw new Exception(ex.Message);
            }
        }

        public static TerminalsSettings GetSettings()
        {            
            return settings;
        }
    }
}
