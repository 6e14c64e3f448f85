using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BankTerminalConnector.Settings.Models
{
    /// <summary>
    /// Настройки терминала
    /// </summary>
    public class Terminal : IBindable, INotifyPropertyChanged
    {
        private string _name;
        private TerminalConnectionProtocol _connectionProtocol;

        /// <summary>
        /// Интерфейс подключения к терминалу
        /// </summary>
        [JsonProperty("ConnectionType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Адрес подключения к терминалу. Для TCP/IP указывается хост и порт. Для COM:\\ указывается название порта и его скорость, с раздельителем "\"
        /// </summary>
        [JsonProperty("ConnectionString")]
        public string ConnectionString { get; set; }

        /// <summary>
        /// ID для привязки терминала к кассе
        /// </summary>
        [JsonProperty("BindingSign")]
        public string BindingSign { get; set; }

        /// <summary>
        /// Мерчанты терминала
        /// </summary>
        [JsonProperty("Merchants")]
        public ObservableCollection<Merchant> Merchants { get; set; }

        /// <summary>
        /// Наименование терминала. Если не задано, используется адрес подключения
        /// </summary>
        [JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name {
            // An unset name falls back to ConnectionString. Because serialization reads this
            // getter, an unnamed terminal is saved with Name equal to its connection string, and
            // after reloading, that name stays fixed even if ConnectionString changes.
            get { return _name ?? ConnectionString; }
            set { _name = value; }
        }

        /// <summary>
        /// Протокол терминала
        /// </summary>
        [JsonProperty("ConnectionProtocol")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TerminalConnectionProtocol ConnectionProtocol
        {
            get => _connectionProtocol;
            // Only this property raises PropertyChanged, so bound views see protocol changes but
            // not edits to the other properties.
            set { _connectionProtocol = value; OnPropertyChanged();}
        }

        /// <summary>
        /// True when Merchants is null, empty or holds exactly one merchant.
        /// </summary>
        [JsonIgnore]
        public bool BindingByMerchant => Merchants == null || Merchants.Count <= 1;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override bool Equals(object obj)
        {
            var terminal = obj as Terminal;
            // Terminals match on connection string, connection type and binding ID only. Name,
            // protocol, merchants and token are ignored.
            return terminal != null && ConnectionString == terminal.ConnectionString && ConnectionType == terminal.ConnectionType && BindingSign == terminal.BindingSign;
        }

        public override int GetHashCode() => (ConnectionString, ConnectionType, BindingSign).GetHashCode();

        public override string ToString()
        {
            // Name is null only when ConnectionString is also null, so the protocol is shown only
            // then. With no name set, "COM3\115200" prints as "COM3\115200 COM3\115200".
            return ConnectionString + " " + (Name ?? ConnectionProtocol.ToString());
        }

        /// <summary>
        /// Merchant token
        /// </summary>
        [JsonProperty("Token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }
    }
}
