/*
 * Extends the platform's order processing with storage of the plugin's PaymentInfo records.
 * Records are saved by insert or update, and they can be read by id or by order. The order lookups
 * (by id, by Order, by Guid string) all narrow down to the Guid overload, which matches
 * PaymentInfo.OrderGuid against the order's OrderGuid. The constructor hands the full dependency
 * set to OrderProcessingService and keeps its own references to the services this class and its
 * subclasses use.
 */
using System;
using System.Linq;
using Sylebex.Plugin.Payment.Domain;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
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
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace Sylebex.Plugin.Payment.Services
{
    public class SylebexService : OrderProcessingService, ISylebexService
    {
        /// <summary>
        /// Protected so subclasses can reach the same service instances that were given to the base
        /// class.
        /// </summary>
        protected readonly ILogger _logger;
        protected readonly ITaxService _taxService;
        protected readonly IOrderService _orderService;
        protected readonly OrderSettings _orderSettings;
        protected readonly IPaymentService _paymentService;
        protected readonly IGiftCardService _giftCardService;
        protected readonly IShippingService _shippingService;
        protected readonly IShoppingCartService _shoppingCartService;
        protected readonly ILocalizationService _localizationService;
        protected readonly IPriceCalculationService _priceCalculationService;
        protected readonly ICustomerActivityService _customerActivityService;
        protected readonly IProductAttributeFormatter _productAttributeFormatter;
        protected readonly ICustomerService _customerService;
        protected readonly IDiscountService _discountService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly PaymentSettings _paymentSettings;
        protected readonly IProductService _productService;
        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly ISylebexApiService _sylebexApiService;
        /// <summary>
        /// Every PaymentInfo read and write in this class goes through this repository.
        /// </summary>
        protected readonly IRepository<PaymentInfo> _paymentInfoRepository;

        /// <summary>
        /// The parameters mirror the base constructor's. Those needed only by the base, such as
        /// webHelper, languageService and encryptionService, are forwarded and not stored here.
        /// </summary>
        public SylebexService(ISylebexApiService sylebexApiService,
            IOrderService orderService, 
            IWebHelper webHelper, 
            ILocalizationService localizationService, 
            ILanguageService languageService, 
            IProductService productService,
            IPaymentService paymentService, 
            ILogger logger,
            IOrderTotalCalculationService orderTotalCalculationService, 
            IPriceCalculationService priceCalculationService,
            IPriceFormatter priceFormatter,
            IProductAttributeParser productAttributeParser, 
            IProductAttributeFormatter productAttributeFormatter,
            IGiftCardService giftCardService,
            IShoppingCartService shoppingCartService, 
            ICheckoutAttributeFormatter checkoutAttributeFormatter,
            IShippingService shippingService, 
            IShipmentService shipmentService, 
            ITaxService taxService,
            ICustomerService customerService, 
            IDiscountService discountService, 
            IEncryptionService encryptionService, 
            IWorkContext workContext,
            IWorkflowMessageService workflowMessageService, 
            Nop.Services.Vendors.IVendorService vendorService, 
            ICustomerActivityService customerActivityService,
            ICurrencyService currencyService, 
            IAffiliateService affiliateService,
            IEventPublisher eventPublisher, 
            IPdfService pdfService, 
            PaymentSettings paymentSettings,
            RewardPointsSettings rewardPointsSettings, 
            OrderSettings orderSettings, 
            TaxSettings taxSettings,
            LocalizationSettings localizationSettings, 
            CurrencySettings currencySettings,
            IRepository<PaymentInfo> paymentInfoRepository)
            : base(orderService, webHelper, localizationService, languageService, productService, paymentService,
            logger, orderTotalCalculationService, priceCalculationService, priceFormatter, productAttributeParser,
            productAttributeFormatter, giftCardService, shoppingCartService, checkoutAttributeFormatter,
            shippingService, shipmentService, taxService, customerService, discountService, encryptionService,
            workContext, workflowMessageService, vendorService,
            customerActivityService, currencyService, affiliateService, eventPublisher,
            paymentSettings, rewardPointsSettings, orderSettings, taxSettings,
            localizationSettings, currencySettings)
        {
            this._taxService = taxService;
            this._orderService = orderService;
            this._paymentService = paymentService;
            this._shippingService = shippingService;
            this._discountService = discountService;
            this._giftCardService = giftCardService;
            this._customerService = customerService;
            this._paymentSettings = paymentSettings;
            this._shoppingCartService = shoppingCartService;
            this._productAttributeParser = productAttributeParser;
            this._priceCalculationService = priceCalculationService;
            this._productAttributeFormatter = productAttributeFormatter;
            this._customerActivityService = customerActivityService;
            this._localizationService = localizationService;
            this._eventPublisher = eventPublisher;
            this._productService = productService;
            this._logger = logger;
            this._sylebexApiService = sylebexApiService;
            _paymentInfoRepository = paymentInfoRepository;
        }

        /// <summary>
        /// A null argument throws before the repository is touched. Id greater than zero is taken
        /// to mean the record already exists and is updated; an Id of zero or below is inserted as
        /// new.
        /// </summary>
        public void SavePaymentInfo(PaymentInfo payment)
        {
            if (payment == null) throw new ArgumentNullException("payment");

            if (payment.Id > 0)
                _paymentInfoRepository.Update(payment);
            else
                _paymentInfoRepository.Insert(payment);
        }

        public PaymentInfo GetPaymentInfoById(int id)
        {
            return _paymentInfoRepository.GetById(id);
        }

        /// <summary>
        /// Loads the order and delegates; a null order from the order service makes the next
        /// overload return null.
        /// </summary>
        public PaymentInfo GetPaymentInfoByOrder(int orderId)
        {
            var order = _orderService.GetOrderById(orderId);
            return GetPaymentInfoByOrder(order);
        }

        /// <summary>
        /// Null yields null instead of an exception, so a missing order simply means no payment
        /// record.
        /// </summary>
        public PaymentInfo GetPaymentInfoByOrder(Order order)
        {
            if (order == null)
                return null;
            else
                return GetPaymentInfoByOrder(order.OrderGuid);
        }

        /// <summary>
        /// new Guid throws FormatException for text that is not a valid Guid, and
        /// ArgumentNullException for null.
        /// </summary>
        public PaymentInfo GetPaymentInfoByOrder(string guid)
        {
            return GetPaymentInfoByOrder(new Guid(guid));
        }

        public PaymentInfo GetPaymentInfoByOrder(Guid guid)
        {
            // FirstOrDefault returns null when no record carries this order Guid, and one record
            // when several do.
            return _paymentInfoRepository.Table.FirstOrDefault(x => x.OrderGuid == guid);
        }
    }
}
