/*
 * Checks plug-in code that needs no gateway: the cart total with the session's commission, the
 * card form validation, and the refusal of a payment for a customer with no first name. Each test
 * first saves SylebexSettings and then works with resolved services inside a Shop.Request() block.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Sylebex.Plugin.Payment.Controllers;
using Sylebex.Plugin.Payment.Services;
using Xunit;

namespace Sylebex.Plugin.Payment.Tests
{
    /// <summary>The plug-in's tasks that run inside the shop without the gateway.</summary>
    public class HostTests
    {
        /// <summary>
        /// Builds a cart of 60 + 40 = 100 with the given method selected and a session commission
        /// of 0.025, then returns the total that the shop calculates.
        /// </summary>
        private static decimal CartTotal(string selectedMethod, bool merchantPayFees)
        {
            Shop.SaveSettings(new SylebexSettings { MerchantPayFees = merchantPayFees });
            using (Shop.Request())
            {
                var customer = Shop.NewCustomer("Ada", 60m, 40m);
                Shop.Resolve<IGenericAttributeService>().SaveAttribute(customer, SystemCustomerAttributeNames.SelectedPaymentMethod, selectedMethod, Shop.Data.CurrentStore.Id);
                Shop.Resolve<ISylebexApiService>().SetPaymentInfo(PaymentSessionField.Comission, 0.025m);
                return Shop.Resolve<IOrderTotalCalculationService>().GetShoppingCartTotal(customer.ShoppingCartItems.ToList()).Value;
            }
        }

        [Fact]
        public void CartTotal_AddsTheSessionCommission_OnlyForThisMethodAndWhenTheCustomerPays()
        {
            // Only this method with the customer paying fees gets 100 + 100 × 0.025 = 102.5; the
            // merchant paying fees, or a different method, leaves 100.
            Assert.Equal(102.5m, CartTotal(SylebexHelper.PAYMENT_METHOD_NAME, false));
            Assert.Equal(100m, CartTotal(SylebexHelper.PAYMENT_METHOD_NAME, true));
            Assert.Equal(100m, CartTotal("Payments.Other", false));
        }

        private static FormCollection CardForm(string name = "Ada Lovelace", string number = "4111111111111111", string code = "123")
        {
            return new FormCollection { { "CardholderName", name }, { "CardNumber", number }, { "CardCode", code },
                { "ExpireMonth", "12" }, { "ExpireYear", (DateTime.Now.Year + 1).ToString() } };
        }

        [Fact]
        public void ValidatePaymentForm_GivesAWarningForEachBadField()
        {
            Shop.SaveSettings(new SylebexSettings());
            using (Shop.Request())
            {
                var controller = Shop.Resolve<SylebexController>();
                Assert.Empty(controller.ValidatePaymentForm(CardForm()));
                // Each bad field yields only its own resource key: a changed last digit fails the
                // card number, and a letter fails the code.
                Assert.Equal(new[] { "Payment.CardNumber.Wrong" }, controller.ValidatePaymentForm(CardForm(number: "4111111111111112")));
                Assert.Equal(new[] { "Payment.CardCode.Wrong" }, controller.ValidatePaymentForm(CardForm(code: "12a")));
                // A blank name and a missing name both count as not given.
                Assert.Equal(new[] { "Payment.CardholderName.Required" }, controller.ValidatePaymentForm(CardForm(name: " ")));
                Assert.Equal(new[] { "Payment.CardholderName.Required" }, controller.ValidatePaymentForm(CardForm(name: null)));
            }
        }

        [Fact]
        public void ProcessPayment_WithNoFirstNameHereOrOnTheBillingAddress_IsRefusedBeforeTheGateway()
        {
            Shop.SaveSettings(new SylebexSettings());
            using (Shop.Request())
            {
                // A customer with no first name: the processor throws before any gateway call, and
                // the message is the localized missing-first-name text.
                var customer = Shop.NewCustomer(null, 10m);
                var processor = Shop.Resolve<IPaymentMethod>();
                var error = Assert.Throws<Exception>(() => processor.ProcessPayment(new ProcessPaymentRequest { CustomerId = customer.Id, OrderTotal = 10m }));
                Assert.Equal(Shop.Resolve<ILocalizationService>().GetResource("Sylebex.Customer.MissingFirstName"), error.Message);
            }
        }
    }
}
