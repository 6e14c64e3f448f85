/*
 * Checks how a slip string becomes receipt rows, and how GetRRN picks the RRN out of slip text.
 * Any line-break style, form feeds and blank lines give one "left" element per non-empty line, and
 * a null slip gives an element with no children. GetRRN accepts only twelve digits, and prefers
 * the transaction-code row over an external RRN row.
 */
using System.Linq;
using BankTerminalConnector.Terminals;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The slip rules: its rows on the receipt and the RRN read back from it for a refund.
    /// </summary>
    public class SlipTests
    {
        public SlipTests()
        {
            TestContext.Init();
        }

        [Theory]
        [InlineData("A\r\n\r\nB\r\n")]
        [InlineData("A\n\nB\n")]
        [InlineData("\fA\rB")]
        public void SlipGivesOneRowPerLine(string slip)
        {
            var rows = BankConnectorPlugin.GetXElementAfterCheque(slip).Elements("left").Select(e => e.Value);
            Assert.Equal(new[] { "A", "B" }, rows);
            Assert.Empty(BankConnectorPlugin.GetXElementAfterCheque(null).Elements());
        }

        [Fact]
        public void RrnIsReadFromTheWrappersSlips()
        {
            var privatSlip = PrivatOperationResult.CreateAfterChequeString(new Params { Rrn = "412345678901", ApprovalCode = "123456" });
            Assert.Equal("412345678901", BankPaymentProcessor.GetRRN(privatSlip));
            Assert.Equal("505812012106", BankPaymentProcessor.GetRRN(TerminalEmulator.CreateAfterChequeString()));
            // The transaction-code row's value is returned here, not the EXTERNAL RRN row's.
            Assert.Equal("000000000042", BankPaymentProcessor.GetRRN("EXTERNAL RRN: 999999999999\r\nКОД ТРАНЗ.АКЦІЇ: 000000000042"));
            // Five digits are too few, and whitespace holds no RRN, so both calls return null.
            Assert.Null(BankPaymentProcessor.GetRRN("RRN: 12345"));
            Assert.Null(BankPaymentProcessor.GetRRN(" "));
        }
    }
}
