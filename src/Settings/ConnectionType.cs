using System.ComponentModel;

namespace BankTerminalConnector.Settings
{
    /// <summary>
    /// Тип соединения терминала с кассовым сервером
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// COM-порт
        /// </summary>
        [Description("COM")]
        COM = 1,

        /// <summary>
        /// Локальная сеть
        /// </summary>
        [Description("Мережа")]
        Ethernet = 2
    }
}
