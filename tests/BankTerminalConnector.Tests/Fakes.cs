using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace BankTerminalConnector.Tests
{
    internal sealed class FakeOrder : IOrder
    {
        public FakeOrder(Guid id, params IPaymentItem[] payments)
        {
            Id = id;
            // Payments is the params array as given, so an order built with no payments has an
            // empty list, not null.
            Payments = payments;
        }

        public Guid Id { get; }
        public int Number => 1;
        public decimal ResultSum => 0;
        public IReadOnlyList<IPaymentItem> Payments { get; }
    }

    internal sealed class FakePayment : IPaymentItem
    {
        public FakePayment(Guid id) => Id = id;
        public Guid Id { get; }
        public decimal Sum => 0;
        public bool IsExternal => false;
        public IPaymentType Type => null;
    }

    /// <summary>
    /// Answers the chooser with a set index and records what it was shown.
    /// </summary>
    internal sealed class FakeViewManager : IViewManager
    {
        public int Choice;
        public readonly List<string> Shown = new List<string>();

        /// <summary>
        /// Every yes/no question is answered yes; titles are never recorded, only messages and
        /// chooser items.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message) => true;
        public void ShowOkPopup(string title, string message) => Shown.Add(message);
        public void ShowErrorPopup(string message) => Shown.Add(message);

        /// <summary>
        /// Returns Choice whatever selectedIndex is; with the default of 0 the first item is
        /// chosen.
        /// </summary>
        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1)
        {
            Shown.AddRange(items);
            return Choice;
        }
    }
}
