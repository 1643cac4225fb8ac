/*
 * Runs the plug-in's gateway-facing code in process against the gateway replacement held in
 * Shop.Gateway: card lookup, bank options, commission and payment session, payment, refund, void,
 * debug logging and the 3-D Secure decision. Each test saves gateway settings through
 * Shop.GatewaySettings, opens a Shop.Request() block, and then calls controller actions or
 * resolved services directly. Controller actions answer with a JsonResult, whose Data is either
 * cast or read by reflection. Values that one call puts in the payment session are read back
 * through ISylebexApiService within the same block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Sylebex.Plugin.Payment.Services;
using Sylebex.Plugin.Payment.Services.Data;
using Xunit;

namespace Sylebex.Plugin.Payment.Tests
{
    /// <summary>The plug-in's tasks that talk to the gateway replacement.</summary>
    public class GatewayTests
    {
        /// <summary>The custom values of a payment request are keyed by the resources' texts.</summary>
        private static string T(string resource)
        {
            return Shop.Resolve<ILocalizationService>().GetResource(resource);
        }

        private static object Field(object data, string name)
        {
            // Reads a property by reflection, which works for anonymous objects in
            // JsonResult.Data; it fails if there is no property by that name.
            return data.GetType().GetProperty(name).GetValue(data);
        }

        private static FormCollection PaymentForm(string number = "4111111111111111", int installment = 3)
        {
            return new FormCollection { { "CardholderName", "Ada Lovelace" }, { "CardNumber", number }, { "CardCode", "123" },
                { "ExpireMonth", "12" }, { "ExpireYear", (DateTime.Now.Year + 1).ToString() }, { "Installment", installment.ToString() },
                { "Bank", "Bank A" }, { "GateWay", "bank-a" } };
        }

        /// <summary>A customer whose cart holds 100 and who chose this payment method.</summary>
        private static Customer Checkout()
        {
            var customer = Shop.NewCustomer("Ada", 100m);
            // Stores this plug-in as the customer's selected payment method for the current store,
            // which the commission and totals depend on.
            Shop.Resolve<IGenericAttributeService>().SaveAttribute(customer, SystemCustomerAttributeNames.SelectedPaymentMethod, SylebexHelper.PAYMENT_METHOD_NAME, Shop.Data.CurrentStore.Id);
            return customer;
        }

        [Fact]
        public void CardInfo_GivesTheBankAndItsInstallments_OnlyTheSinglePaymentWhenInstallmentsAreOff()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                // CardInfo is looked up from the first six digits, and the JsonResult's Data is
                // the CardInfo itself.
                var card = (CardInfo)((JsonResult)Shop.Controller().CardInfo("411111")).Data;
                Assert.Equal("Bank A", card.BankCode);
                Assert.Equal("credit", card.Type);
                // Bank A offers 1, 3 and 6 installments; the entry at index 1, for 3 installments,
                // carries 2.5% as the double 0.025.
                Assert.Equal(new[] { 1, 3, 6 }, card.Installments.Select(i => i.Count));
                Assert.Equal(0.025, card.Installments[1].Commission);
            }
            // A server culture whose decimal separator is a comma reads "2.5%" the same way.
            var culture = Thread.CurrentThread.CurrentCulture;
            // The previous culture is put back in finally, even when the assertion fails, so later
            // code on this thread keeps it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (Shop.Request())
                    Assert.Equal(0.025, ((CardInfo)((JsonResult)Shop.Controller().CardInfo("411111")).Data).Installments[1].Commission);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // With installments switched off, only the single payment is left.
            Shop.GatewaySettings(enableInstallment: false);
            using (Shop.Request())
            {
                var card = (CardInfo)((JsonResult)Shop.Controller().CardInfo("411111")).Data;
                Assert.Equal(new[] { 1 }, card.Installments.Select(i => i.Count));
            }
        }

        [Fact]
        public void Options_GivesEveryBankWithItsCommissionsAsFractions()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                var banks = (IList<BankInfo>)((JsonResult)Shop.Controller().Options()).Data;
                // Banks come in the gateway's order, and here the commissions are decimals rather
                // than the doubles that CardInfo gives.
                Assert.Equal(new[] { "Bank A", "Bank B" }, banks.Select(b => b.Name));
                Assert.Equal(0.025m, banks[0].Installments.Single(i => i.Count == 3).Commission);
                // Support3D is reported per bank, so one bank can offer it while another does not.
                Assert.True(banks[0].Support3D);
                Assert.False(banks[1].Support3D);
            }
        }

        [Fact]
        public void CommissionUpdate_KeepsTheCommissionInSession_AndRefusesAMissingBinOrACountOfZero()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                var api = Shop.Resolve<ISylebexApiService>();
                // bin and installment come from the request's values. A valid pair stores the
                // chosen count and its commission in the session; for 6 installments that
                // commission is 0.05.
                var ok = ((JsonResult)Shop.Controller(new NameValueCollection { { "bin", "411111" }, { "installment", "6" } }).UpdateCommission()).Data;
                Assert.Equal(true, Field(ok, "success"));
                Assert.Equal(0.05m, api.GetPaymentInfo<decimal>(PaymentSessionField.Comission));
                Assert.Equal(6, api.GetPaymentInfo<int>(PaymentSessionField.Installment));

                // A missing bin and an installment count of 0 both answer success false and leave
                // the session's commission at 0.05.
                var noBin = ((JsonResult)Shop.Controller(new NameValueCollection { { "installment", "3" } }).UpdateCommission()).Data;
                var zero = ((JsonResult)Shop.Controller(new NameValueCollection { { "bin", "411111" }, { "installment", "0" } }).UpdateCommission()).Data;
                Assert.Equal(false, Field(noBin, "success"));
                Assert.Equal(false, Field(zero, "success"));
                Assert.Equal(0.05m, api.GetPaymentInfo<decimal>(PaymentSessionField.Comission));
            }
        }

        [Fact]
        public void GetPaymentInfo_GivesTheCardAndCustomValues_AndKeepsThePaymentInSession()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                Checkout();
                var api = Shop.Resolve<ISylebexApiService>();
                // The commission must be in the session first, because GetPaymentInfo derives the
                // grand total from it: 100 + 100 × 0.025 = 102.5.
                api.SetPaymentInfo(PaymentSessionField.Comission, 0.025m);
                var request = Shop.Controller().GetPaymentInfo(PaymentForm());

                Assert.Equal("4111111111111111", request.CreditCardNumber);
                Assert.Equal(12, request.CreditCardExpireMonth);
                Assert.Equal(100m, request.CustomValues[T("Sylebex.Payment.Total")]);
                Assert.Equal(102.5m, request.CustomValues[T("Sylebex.Payment.GrandTotal")]);
                Assert.Equal("USD", request.CustomValues[T("Sylebex.Payment.Currency")]);
                Assert.Equal("Bank A", request.CustomValues[T("Sylebex.Payment.CardIssuer")]);
                Assert.Equal(T("Sylebex.Payment.PayWith3D.NoValue"), request.CustomValues[T("Sylebex.Payment.PayWith3D.Label")]);
                // The installment count is stored as an int and not as the form's string.
                Assert.Equal(3, request.CustomValues[T("Sylebex.Payment.Installment")]);

                // The same call leaves the first six digits, the base total, the fee of 2.5, the
                // commission and the count in the session for later steps.
                Assert.Equal("411111", api.GetPaymentInfo<string>(PaymentSessionField.Bin));
                Assert.Equal(100m, api.GetPaymentInfo<decimal>(PaymentSessionField.Total));
                Assert.Equal(2.5m, api.GetPaymentInfo<decimal>(PaymentSessionField.Fees));
                Assert.Equal(0.025m, api.GetPaymentInfo<decimal>(PaymentSessionField.Comission));
                Assert.Equal(3, api.GetPaymentInfo<int>(PaymentSessionField.Installment));
            }
        }

        [Fact]
        public void ProcessPayment_Direct_EndsPaidWithARecord_AndAWrongTotalIsRefusedBeforeAnySale()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                Shop.EnsureInstalled();
                var customer = Checkout();
                var request = Shop.Controller().GetPaymentInfo(PaymentForm());
                request.CustomerId = customer.Id;
                request.OrderGuid = Guid.NewGuid();
                var processor = Shop.Resolve<IPaymentMethod>();

                // A total of 100 does not match the session's 102.5, so ProcessPayment throws. The
                // unchanged transaction count at the gateway shows that no sale was sent.
                request.OrderTotal = 100m;
                var sales = Shop.Gateway.Value.Transactions.Count;
                var error = Assert.Throws<Exception>(() => processor.ProcessPayment(request));
                Assert.Equal(Shop.Resolve<ILocalizationService>().GetResource("Sylebex.PaymentError"), error.Message);
                Assert.Equal(sales, Shop.Gateway.Value.Transactions.Count);

                // 102.5 matches the total with commission, so the payment goes through and is
                // recorded.
                request.OrderTotal = 102.5m;
                var result = processor.ProcessPayment(request);
                Assert.True(result.Success, string.Join(", ", result.Errors));
                Assert.Equal(PaymentStatus.Paid, result.NewPaymentStatus);
                var record = Shop.Resolve<ISylebexService>().GetPaymentInfoByOrder(request.OrderGuid);
                Assert.Equal(result.CaptureTransactionId, record.Transaction);
                Assert.Equal(102.5m, record.Amount);
                Assert.Equal(3, record.Installment);
                // ProcessPayment also writes the bank name into the request's custom values.
                Assert.Equal("Bank A", request.CustomValues[T("Sylebex.Payment.Bank")]);
            }
        }

        /// <summary>A completed sale of 100 at the gateway, as an order.</summary>
        private static Order PaidOrder()
        {
            // Makes a real sale of 100 at the gateway replacement through the API service, then
            // wraps it in an Order built in memory with a fixed Id and the sale's transaction.
            var sale = Shop.Resolve<ISylebexApiService>().Pay(new SylebexPaymentRequest
            {
                CardNumber = "4111111111111111", CardCVC = "123", CardExpiryMonth = 12, CardExpiryYear = DateTime.Now.Year + 1,
                CardHolder = "Ada Lovelace", Amount = 100m, CurrencyCode = "USD", PassiveData = Guid.NewGuid().ToString(), PaymentTitle = "Order",
                CustomerFirstName = "Ada", CustomerLastName = "Lovelace", CustomerEmail = "ada@example.com", CustomerPhone = "5550100"
            });
            Assert.True(sale.Success, sale.Message);
            return new Order { Id = 7, OrderTotal = 100m, CaptureTransactionId = sale.TransactionId };
        }

        [Fact]
        public void Refund_FullPartialRefusedAndWithoutTransaction()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                var processor = Shop.Resolve<IPaymentMethod>();
                var order = PaidOrder();
                Shop.Data.Orders.Add(order);

                // A refund of 40 out of 100 gives PartiallyRefunded. A further 70 would go past
                // the 60 that remain, so it is refused, and the note it leaves is hidden from the
                // customer.
                var partial = processor.Refund(new RefundPaymentRequest { Order = order, AmountToRefund = 40m });
                Assert.Equal(PaymentStatus.PartiallyRefunded, partial.NewPaymentStatus);
                var refused = processor.Refund(new RefundPaymentRequest { Order = order, AmountToRefund = 70m });
                Assert.Equal(new[] { "Invalid refund amount" }, refused.Errors);
                Assert.False(order.OrderNotes.Last().DisplayToCustomer);
                // As asserted, the last 60 still gives PartiallyRefunded, whereas a single refund
                // of 100 out of 100 further down gives Refunded.
                var rest = processor.Refund(new RefundPaymentRequest { Order = order, AmountToRefund = 60m });
                Assert.True(rest.Success);
                Assert.Equal(PaymentStatus.PartiallyRefunded, rest.NewPaymentStatus);

                var second = PaidOrder();
                second.Id = 8;
                Shop.Data.Orders.Add(second);
                Assert.Equal(PaymentStatus.Refunded, processor.Refund(new RefundPaymentRequest { Order = second, AmountToRefund = 100m }).NewPaymentStatus);
                // A full refund leaves exactly one note, and that note is shown to the customer.
                Assert.True(second.OrderNotes.Single().DisplayToCustomer);

                // An order without a capture transaction is refused with the localized
                // missing-transaction text.
                var missing = processor.Refund(new RefundPaymentRequest { Order = new Order(), AmountToRefund = 1m });
                Assert.Equal(new[] { Shop.Resolve<ILocalizationService>().GetResource("Sylebex.MissingTransactionId") }, missing.Errors);
            }
        }

        [Fact]
        public void Void_CancelsTheSale_AndAnUnknownTransactionGivesTheGatewaysMessage()
        {
            Shop.GatewaySettings();
            using (Shop.Request())
            {
                var processor = Shop.Resolve<IPaymentMethod>();
                Assert.Equal(PaymentStatus.Voided, processor.Void(new VoidPaymentRequest { Order = PaidOrder() }).NewPaymentStatus);
                // An unknown transaction returns the gateway's error text as the only error.
                var unknown = processor.Void(new VoidPaymentRequest { Order = new Order { CaptureTransactionId = "nope" } });
                Assert.Equal(new[] { "Unknown or cancelled transaction" }, unknown.Errors);
            }
        }

        [Fact]
        public void DebugLog_MasksTheCardNumberAndCvc()
        {
            // Debugging is switched on and saved before the request block opens.
            var settings = Shop.GatewaySettings();
            settings.EnableDebugging = true;
            Shop.SaveSettings(settings);
            using (Shop.Request())
            {
                var order = PaidOrder();
                // Takes the last debug entry for the Sale command: the card number keeps only its
                // last four digits, cc_cvc is all stars, and the full number appears nowhere.
                var log = Shop.Data.Logs.Last(l => l.ShortMessage == "Sylebex Debug: request command 'Sale'");
                Assert.Equal(LogLevel.Debug, log.LogLevel);
                Assert.Contains("\"Value\":\"************1111\"", log.FullMessage);
                Assert.Contains("{\"Key\":\"cc_cvc\",\"Value\":\"***\"}", log.FullMessage);
                Assert.DoesNotContain("4111111111111111", log.FullMessage);
            }
        }

        [Fact]
        public void Use3DSecure_ForcedForAllOrForDebit_ElseTheSessionsChoiceWhenEnabled()
        {
            // Saves fresh settings as changed by configure, puts the bin and the session's 3-D
            // choice into the session, then asks Use3DSecure.
            bool Use3D(string bin, bool sessionChoice, Action<SylebexSettings> configure)
            {
                var settings = Shop.GatewaySettings();
                configure(settings);
                Shop.SaveSettings(settings);
                using (Shop.Request())
                {
                    var api = Shop.Resolve<ISylebexApiService>();
                    api.SetPaymentInfo(PaymentSessionField.Bin, bin);
                    api.SetPaymentInfo(PaymentSessionField.Use3D, sessionChoice);
                    return api.Use3DSecure();
                }
            }

            // Force3DSecure wins even with no bin and against the session's choice.
            Assert.True(Use3D(null, false, s => s.Force3DSecure = true));
            // With Force3DForDebit, one bin gets 3-D and the other does not, so the result depends
            // on the card that is looked up by its bin.
            Assert.True(Use3D("555555", false, s => s.Force3DForDebit = true));
            Assert.False(Use3D("411111", false, s => s.Force3DForDebit = true));
            Assert.True(Use3D("411111", true, s => s.Enable3DSecure = true));
            // Without Enable3DSecure the session's choice is ignored; with it, the choice holds
            // for another bin too.
            Assert.False(Use3D("411111", true, s => { }));
            Assert.True(Use3D("378282", true, s => s.Enable3DSecure = true));
        }
    }
}
