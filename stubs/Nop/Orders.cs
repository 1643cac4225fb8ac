// Stand-in for the shop platform (Nop.Services.Orders, Nop.Services.Payments): orders, order processing,
// the cart total and the payment method contract, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Routing;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Plugins;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Order GetOrderById(int orderId);
        Order GetOrderByGuid(Guid orderGuid);
        void InsertOrder(Order order);
        void UpdateOrder(Order order);
    }

    public interface IOrderProcessingService
    {
        bool CanCancelOrder(Order order);
        void CancelOrder(Order order, bool notifyCustomer);
        void ReOrder(Order order);
    }

    public interface IOrderTotalCalculationService
    {
        decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, bool ignoreRewardPoints = false, bool usePaymentMethodAdditionalFee = true);
        decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out Discount appliedDiscount,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount,
            bool ignoreRewardPoints = false, bool usePaymentMethodAdditionalFee = true);
    }

    public interface IGiftCardService { }
    public interface IShoppingCartService { }
    public interface ICheckoutAttributeFormatter { }
    public interface ICheckoutAttributeParser { }

    public class AppliedGiftCard { }

    public static class ShoppingCartExtensions
    {
        public static Customer GetCustomer(this IList<ShoppingCartItem> shoppingCart)
        {
            return shoppingCart.Select(item => item.Customer).FirstOrDefault();
        }
    }

    public class OrderService : IOrderService
    {
        private readonly ShopData _data;

        public OrderService(ShopData data)
        {
            this._data = data;
        }

        public Order GetOrderById(int orderId)
        {
            lock (_data.Orders)
                return _data.Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public Order GetOrderByGuid(Guid orderGuid)
        {
            lock (_data.Orders)
                return _data.Orders.FirstOrDefault(o => o.OrderGuid == orderGuid);
        }

        /// <summary>
        /// Orders live in an in-memory list, and each new Id is the highest so far plus one (Ids 1,
        /// 2 and 5 give 6); no entity-inserted event is published, unlike the platform's service,
        /// which stores through a repository and publishes one.
        /// </summary>
        public void InsertOrder(Order order)
        {
            lock (_data.Orders)
            {
                order.Id = _data.Orders.Count == 0 ? 1 : _data.Orders.Max(o => o.Id) + 1;
                _data.Orders.Add(order);
            }
        }

        public void UpdateOrder(Order order)
        {
            lock (_data.Orders)
            {
                var index = _data.Orders.FindIndex(o => o.Id == order.Id);
                if (index < 0)
                    throw new ArgumentException("Unknown order #" + order.Id);
                _data.Orders[index] = order;
            }
        }
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderServiceOfHost;
        private readonly ICustomerService _customerServiceOfHost;

        public OrderProcessingService(IOrderService orderService, IWebHelper webHelper, ILocalizationService localizationService,
            ILanguageService languageService, IProductService productService, IPaymentService paymentService, ILogger logger,
            IOrderTotalCalculationService orderTotalCalculationService, IPriceCalculationService priceCalculationService,
            IPriceFormatter priceFormatter, IProductAttributeParser productAttributeParser, IProductAttributeFormatter productAttributeFormatter,
            IGiftCardService giftCardService, IShoppingCartService shoppingCartService, ICheckoutAttributeFormatter checkoutAttributeFormatter,
            IShippingService shippingService, IShipmentService shipmentService, ITaxService taxService, ICustomerService customerService,
            IDiscountService discountService, IEncryptionService encryptionService, IWorkContext workContext,
            IWorkflowMessageService workflowMessageService, Vendors.IVendorService vendorService, ICustomerActivityService customerActivityService,
            ICurrencyService currencyService, IAffiliateService affiliateService, IEventPublisher eventPublisher,
            PaymentSettings paymentSettings, RewardPointsSettings rewardPointsSettings, OrderSettings orderSettings, TaxSettings taxSettings,
            LocalizationSettings localizationSettings, CurrencySettings currencySettings)
        {
            this._orderServiceOfHost = orderService;
            this._customerServiceOfHost = customerService;
        }

        public virtual bool CanCancelOrder(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled;
        }

        /// <summary>
        /// Only the status, one note and the update are done, with no status-change note, customer
        /// messages, recurring-payment cancel or stock return as in the platform, and a refused
        /// cancel throws InvalidOperationException rather than the platform's own exception type.
        /// </summary>
        public virtual void CancelOrder(Order order, bool notifyCustomer)
        {
            if (!CanCancelOrder(order))
                throw new InvalidOperationException("Cannot cancel order");
            order.OrderStatus = OrderStatus.Cancelled;
            order.OrderNotes.Add(new OrderNote { OrderId = order.Id, Note = "Order has been cancelled", DisplayToCustomer = notifyCustomer, CreatedOnUtc = DateTime.UtcNow });
            _orderServiceOfHost.UpdateOrder(order);
        }

        /// <summary>Puts the order's items back into its customer's cart.</summary>
        public virtual void ReOrder(Order order)
        {
            // Appends to the customer's cart collection directly, with no product attributes, cart
            // warnings or saving, unlike the platform, which adds each item through the shopping
            // cart service.
            var customer = _customerServiceOfHost.GetCustomerById(order.CustomerId);
            foreach (var item in order.OrderItems)
                customer.ShoppingCartItems.Add(new ShoppingCartItem { Customer = customer, Product = item.Product, Quantity = item.Quantity });
        }
    }

    /// <summary>The cart's total: item prices times quantities, plus the selected payment method's fee when asked.</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IStoreContext _storeContextOfHost;
        private readonly ITaxService _taxServiceOfHost;
        private readonly IPaymentService _paymentServiceOfHost;
        private readonly IGenericAttributeService _genericAttributeServiceOfHost;
        private readonly ShoppingCartSettings _shoppingCartSettingsOfHost;

        public OrderTotalCalculationService(IWorkContext workContext, IStoreContext storeContext, IPriceCalculationService priceCalculationService,
            ITaxService taxService, IShippingService shippingService, IPaymentService paymentService, ICheckoutAttributeParser checkoutAttributeParser,
            IDiscountService discountService, IGiftCardService giftCardService, IGenericAttributeService genericAttributeService,
            TaxSettings taxSettings, RewardPointsSettings rewardPointsSettings, ShippingSettings shippingSettings,
            ShoppingCartSettings shoppingCartSettings, CatalogSettings catalogSettings)
        {
            this._storeContextOfHost = storeContext;
            this._taxServiceOfHost = taxService;
            this._paymentServiceOfHost = paymentService;
            this._genericAttributeServiceOfHost = genericAttributeService;
            this._shoppingCartSettingsOfHost = shoppingCartSettings;
        }

        public decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, bool ignoreRewardPoints = false, bool usePaymentMethodAdditionalFee = true)
        {
            return GetShoppingCartTotal(cart, out _, out _, out _, out _, out _, ignoreRewardPoints, usePaymentMethodAdditionalFee);
        }

        public virtual decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out Discount appliedDiscount,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount,
            bool ignoreRewardPoints = false, bool usePaymentMethodAdditionalFee = true)
        {
            discountAmount = decimal.Zero;
            appliedDiscount = null;
            appliedGiftCards = new List<AppliedGiftCard>();
            redeemedRewardPoints = 0;
            redeemedRewardPointsAmount = decimal.Zero;

            // Only prices times quantities and the payment fee count here, with no discounts,
            // shipping, tax, gift cards or reward points, so the out values stay zero or empty and
            // null never comes back, unlike the platform's total.
            decimal total = cart.Sum(item => item.Product.Price * item.Quantity);
            var customer = cart.GetCustomer();
            if (usePaymentMethodAdditionalFee && customer != null)
            {
                var systemName = customer.GetAttribute<string>(SystemCustomerAttributeNames.SelectedPaymentMethod, _genericAttributeServiceOfHost, _storeContextOfHost.CurrentStore.Id);
                if (!string.IsNullOrEmpty(systemName))
                    total += _taxServiceOfHost.GetPaymentMethodAdditionalFee(_paymentServiceOfHost.GetAdditionalHandlingFee(cart, systemName), false, customer);
            }
            if (_shoppingCartSettingsOfHost.RoundPricesDuringCalculation)
                total = Math.Round(total, 2);
            return total;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType { Standard = 10 }

    public enum RecurringPaymentType { Manual = 10 }

    public interface IPaymentMethod : IPlugin
    {
        ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest);
        void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest);
        decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart);
        RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest);
        VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest);
        void GetConfigurationRoute(out string actionName, out string controllerName, out RouteValueDictionary routeValues);
        void GetPaymentInfoRoute(out string actionName, out string controllerName, out RouteValueDictionary routeValues);
        Type GetControllerType();
    }

    public interface IPaymentService
    {
        decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
        string GetMaskedCreditCardNumber(string creditCardNumber);
    }

    public class PaymentService : IPaymentService
    {
        private readonly Func<IEnumerable<IPaymentMethod>> _paymentMethods;

        public PaymentService(Func<IEnumerable<IPaymentMethod>> paymentMethods)
        {
            this._paymentMethods = paymentMethods;
        }

        /// <summary>Asks the payment method of that system name for its fee; none when there is no such method.</summary>
        public decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            // Any registered method matches by exact system name, installed or not, and the fee is
            // not rounded; the platform loads only installed methods and rounds the fee when
            // rounding during calculation is on.
            var method = _paymentMethods().FirstOrDefault(m => m.PluginDescriptor.SystemName == paymentMethodSystemName);
            var fee = method == null ? decimal.Zero : method.GetAdditionalHandlingFee(cart);
            return fee < decimal.Zero ? decimal.Zero : fee;
        }

        public string GetMaskedCreditCardNumber(string creditCardNumber)
        {
            // Null throws, and so does a number shorter than four characters, where the platform
            // returns empty for null or empty and a number of four or fewer characters unchanged;
            // "4111111111111111" gives twelve asterisks followed by "1111".
            return new string('*', creditCardNumber.Length - 4) + creditCardNumber.Substring(creditCardNumber.Length - 4);
        }
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CreditCardName { get; set; }
        public string CreditCardNumber { get; set; }
        public int CreditCardExpireYear { get; set; }
        public int CreditCardExpireMonth { get; set; }
        public string CreditCardCvv2 { get; set; }
        public Dictionary<string, object> CustomValues { get; set; } = new Dictionary<string, object>();
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success { get { return Errors.Count == 0; } }

        public void AddError(string error)
        {
            Errors.Add(error);
        }
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CapturePaymentRequest { }

    public class CapturePaymentResult : PaymentResult { }

    public class CancelRecurringPaymentRequest { }

    public class CancelRecurringPaymentResult : PaymentResult { }
}
