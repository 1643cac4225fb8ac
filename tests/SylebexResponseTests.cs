/*
 * Checks that SylebexResponse.Parse turns gateway JSON replies into success, error, 3-D Secure and
 * time fields, and that SylebexPaymentResponse reads amount, bank, installments, currencies and
 * rate from a parsed reply. Each test parses only literal strings, so no gateway or shop engine is
 * started.
 */
using System;
using Sylebex.Plugin.Payment.Services.Data;
using Xunit;

namespace Sylebex.Plugin.Payment.Tests
{
    public class SylebexResponseTests
    {
        [Fact]
        public void Parse_ReadsStatusMessageTransactionAndTime()
        {
            var ok = SylebexResponse.Parse("{\"status\":1,\"transaction_id\":\"T1\",\"time\":\"05-03-2020 14:07:09\"}");
            Assert.True(ok.Success);
            Assert.False(ok.Is3DResponse);
            Assert.Equal("T1", ok.TransactionId);
            // The time string is read day first: 05-03-2020 gives 5 March, not 3 May.
            Assert.Equal(new DateTime(2020, 3, 5, 14, 7, 9), ok.Time);

            var failed = SylebexResponse.Parse("{\"status\":0,\"ErrorCode\":\"12\",\"ErrorMSG\":\"Declined\"}");
            Assert.False(failed.Success);
            Assert.Equal("12", failed.ErrorCode);
            Assert.Equal("Declined", failed.Message);

            // A reply with no status field counts as a failure.
            Assert.False(SylebexResponse.Parse("{\"ErrorMSG\":\"x\"}").Success);
        }

        [Fact]
        public void Parse_MarksA3DSecureReplyByItsHtmlField()
        {
            var response = SylebexResponse.Parse("{\"status\":1,\"html\":\"<form></form>\"}");
            Assert.True(response.Is3DResponse);
            Assert.Equal("<form></form>", response.Html);
        }

        [Fact]
        public void Parse_OfAReplyThatIsNotJson_FailsWithCodeZero()
        {
            var response = SylebexResponse.Parse("<html>Bad gateway</html>");
            Assert.False(response.Success);
            // Text that is not JSON still yields a response, with status Error and code 0, rather
            // than an exception.
            Assert.Equal("Error", response.Status);
            Assert.Equal("0", response.ErrorCode);
        }

        [Fact]
        public void PaymentResponse_ReadsThePaymentFields()
        {
            var response = new SylebexPaymentResponse(SylebexResponse.Parse(
                "{\"status\":1,\"total\":\"102.50\",\"bank_id\":\"Bank A\",\"installments\":3,\"currency\":\"USD\",\"original_currency\":\"TRY\",\"conversion_rate\":\"0.5\"}"));
            // Total and conversion rate arrive as JSON strings and are read as decimals.
            Assert.Equal(102.50m, response.Amount);
            Assert.Equal("Bank A", response.BankCode);
            Assert.Equal(3, response.Installment);
            // The reply's currency field feeds ExcahngeCurrency, while original_currency feeds
            // Currency.
            Assert.Equal("USD", response.ExcahngeCurrency);
            Assert.Equal("TRY", response.Currency);
            Assert.Equal(0.5m, response.ExchangeRate);
        }
    }
}
