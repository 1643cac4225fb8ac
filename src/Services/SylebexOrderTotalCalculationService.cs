/*
 * Replaces the platform's cart total calculation for customers who chose this plugin's payment
 * method. For them, the base calculation runs without the payment fee, and the fee with tax is
 * then added, with optional rounding to two decimals. Any other customer or method, and any call
 * that turns the fee off, goes straight to the base calculation with the caller's arguments. The
 * selected method is read per store from the customer's generic attributes, so the result depends
 * on the current store.
 */
using System;
using System.Collections.Generic;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace Sylebex.Plugin.Payment.Services
{
    public class SylebexOrderTotalCalculationService : OrderTotalCalculationService
    {
        /// <summary>
        /// These fields hold the same service instances that are passed to the base constructor,
        /// kept so the override below can reach them.
        /// </summary>
        protected readonly ITaxService _taxService;
        protected readonly IStoreContext _storeContext;
        protected readonly IPaymentService _paymentService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ShoppingCartSettings _shoppingCartSettings;

        public SylebexOrderTotalCalculationService(IWorkContext workContext,
            IStoreContext storeContext,
            IPriceCalculationService priceCalculationService,
            ITaxService taxService,
            IShippingService shippingService,
            IPaymentService paymentService,
            ICheckoutAttributeParser checkoutAttributeParser,
            IDiscountService discountService,
            IGiftCardService giftCardService,
            IGenericAttributeService genericAttributeService,
            TaxSettings taxSettings,
            RewardPointsSettings rewardPointsSettings,
            ShippingSettings shippingSettings,
            ShoppingCartSettings shoppingCartSettings,
            CatalogSettings catalogSettings)
            : base(workContext,
                storeContext,
                priceCalculationService,
                taxService,
                shippingService,
                paymentService,
                checkoutAttributeParser,
                discountService,
                giftCardService,
                genericAttributeService,
                taxSettings,
                rewardPointsSettings,
                shippingSettings,
                shoppingCartSettings,
                catalogSettings)
        {
            _taxService = taxService;
            _storeContext = storeContext;
            _paymentService = paymentService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public override decimal? GetShoppingCartTotal(
            IList<ShoppingCartItem> cart, 
            out decimal discountAmount, 
            out Discount appliedDiscount,
            out List<AppliedGiftCard> appliedGiftCards,
            out int redeemedRewardPoints, 
            out decimal redeemedRewardPointsAmount,
            bool ignoreRewardPonts = false, 
            bool usePaymentMethodAdditionalFee = true)
        {
            // When no customer can be resolved from the cart, the attribute lookup is skipped and
            // the base calculation handles the call.
            var customer = cart.GetCustomer();
            string customerSystemName = null;
            if (customer != null)
            {
                // The chosen payment method is stored per store, so the current store id selects
                // this store's choice.
                customerSystemName = customer.GetAttribute<string>
				(
					SystemCustomerAttributeNames.SelectedPaymentMethod,
					_genericAttributeService,
					_storeContext.CurrentStore.Id
				);
                // Both conditions must hold; with usePaymentMethodAdditionalFee false, the base
                // path below already leaves the fee out.
                if (customerSystemName == SylebexHelper.PAYMENT_METHOD_NAME && usePaymentMethodAdditionalFee)
                {
                    // The base total is computed with the fee turned off, so adding it below
                    // counts it once and not twice.
                    decimal? subtotal = base.GetShoppingCartTotal(cart, out discountAmount, out appliedDiscount,
                        out appliedGiftCards, out redeemedRewardPoints, out redeemedRewardPointsAmount,
                        ignoreRewardPonts, false);

                    // The fee is computed for this cart and this payment method name, before tax.
                    decimal paymentMethodAdditionalFee = _paymentService.GetAdditionalHandlingFee(cart, customerSystemName);
                    // The true argument asks for the fee with tax included, for the current
                    // customer, as the base total above holds neither the fee nor its tax.
                    decimal paymentMethodAdditionalFeeWithTax = _taxService.GetPaymentMethodAdditionalFee(paymentMethodAdditionalFee, true, customer);

                    // Nullable addition keeps a null base total null. Example: a base total of
                    // 100.00 plus a taxed fee of 2.40 gives 102.40.
                    decimal? result = subtotal + paymentMethodAdditionalFeeWithTax;
                    
                    // Math.Round with two digits rounds halves to even, so 102.405 becomes 102.40
                    // and 102.415 becomes 102.42. Rounding happens only when the store setting is
                    // on.
                    if (_shoppingCartSettings.RoundPricesDuringCalculation && result.HasValue)
                        result = Math.Round(result.Value, 2);

                    return result;
                }
            }

            // The caller's usePaymentMethodAdditionalFee is passed through unchanged, so the base
            // calculation applies its own fee handling here.
            return base.GetShoppingCartTotal(cart, out discountAmount, out appliedDiscount, out appliedGiftCards,
                out redeemedRewardPoints, out redeemedRewardPointsAmount, ignoreRewardPonts,
                usePaymentMethodAdditionalFee);
        }
    }
}
