/*
 * Holds a merchant record that Newtonsoft.Json reads and writes under fixed JSON names. Only a
 * change to Id raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace BankTerminalConnector.Settings.Models
{
	public class Merchant : IBindable, INotifyPropertyChanged
	{
		private string _id;
		[JsonProperty("id")]
		public string Id
		{
			get => _id;
			set
			{
				_id = value;
				OnPropertyChanged(nameof(Id));
			}
		}
		[JsonProperty("Name")]
		public string Name { get; set; }
		[JsonProperty("BindingSign")]
		public string BindingSign { get; set; }
		/// <summary>
		/// When RefundMerchantId is null, it is left out of the JSON.
		/// </summary>
		[JsonProperty("RefundMerchantId", NullValueHandling = NullValueHandling.Ignore)]
		public string RefundMerchantId { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged([CallerMemberName] string name = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		/// <summary>
		/// A null or empty BindingSign is shown as fixed placeholder text, so Id "7" and Name
		/// "Shop" give "[7] 'Shop' - [placeholder]".
		/// </summary>
		public override string ToString() => $"[{Id}] '{Name}' - [{(string.IsNullOrEmpty(BindingSign) ? "Привязки немає" : BindingSign)}]";
	}
}
