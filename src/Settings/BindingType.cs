using System.ComponentModel;

namespace BankTerminalConnector.Settings
{
    /// <summary>
    /// Способ привязки эквайрингового терминала
    /// </summary>
    public enum BindingType
    {
        /// <summary>
        /// По типу оплаты
        /// </summary>
        [Description("По типу оплати")]
        ByPayment = 0,

        /// <summary>
        /// По кассе
        /// </summary>
        [Description("По касі")]
        ByCashRegister = 1
    }
}
