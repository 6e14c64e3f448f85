using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BankTerminalConnector.Settings.Models
{
    /// <summary>
    /// Настройки терминалов
    /// </summary>
    public class TerminalsSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Режим привязки
        /// </summary>
        [JsonProperty("BindingType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public BindingType BindingType { get; set; }

        /// <summary>
        /// Настройки терминалов
        /// </summary>
        [JsonProperty("Terminals")]
        public ObservableCollection<Terminal> Terminals { get; set; }

        /// <summary>
        /// Оплата и запись безналичного платежа в фоновом режиме
        /// </summary>
        [JsonProperty("BackgroundPayment")]
        public bool BackgroundPayment { get; set; }

        /// <summary>
        /// Наименование способа оплаты в Syrve
        /// </summary>
        [JsonProperty("PaymentNameInSyrveForBackgroundPay")]
        public string PaymentNameInSyrveForBackgroundPay { get; set; }

        /// <summary>
        /// Наименование способа оплаты
        /// </summary>
        [JsonProperty("PaymentNameInWaiter")]
        public string PaymentNameInWaiter { get; set; }

        /// <summary>
        /// Спрашивать перед печатью чека
        /// </summary>
        [JsonProperty("AskOnBill")]
        public bool AskOnBill { get; set; }

        /// <summary>
        /// None of this class's setters call OnPropertyChanged, so edits made through these
        /// properties raise no notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property name defaults to the caller's member name when called from a setter.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
