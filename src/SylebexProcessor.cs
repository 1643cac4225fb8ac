/*
 * Implements the store's card payment method on top of the Sylebex API service. ProcessPayment
 * checks the customer's contact data, recomputes the order total from the stored payment info and
 * commission, and then charges either directly or through 3D Secure. On the 3D path it saves the
 * gateway's redirect HTML and the masked request through SylebexHelper and returns a Pending
 * result. PostProcessPayment then reads that stored response and sends the shopper to
 * Sylebex/SecureRequest, as JSON under one-page checkout or as an HTTP redirect otherwise. Direct
 * successes are saved as a PaymentInfo record. Refund and Void call the API with the order's
 * capture transaction id.
 */
using Sylebex.Plugin.Payment.Controllers;
using Sylebex.Plugin.Payment.Data;
using Sylebex.Plugin.Payment.Domain;
using Sylebex.Plugin.Payment.Extensions;
using Sylebex.Plugin.Payment.Services;
using Sylebex.Plugin.Payment.Services.Data;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Plugins;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace Sylebex.Plugin.Payment
{
    public class SylebexProcessor : BasePlugin, IPaymentMethod
    {
        private readonly SylebexSettings _sylebexSettings;
        private readonly ISylebexService _sylebexService;
        private readonly ISylebexApiService _sylebexApiService;
        /// <summary>
        /// Used only by Install and Uninstall.
        /// </summary>
        private readonly SylebexObjectContext _sylebexObjectContext;
        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        /// <summary>
        /// Supplies the primary store currency whose code goes with every payment request.
        /// </summary>
        private readonly CurrencySettings _currencySettings;
        private readonly IPaymentService _paymentService;
        private readonly IWorkContext _workContext;
        private readonly IOrderService _orderService;
        private readonly IWebHelper _webHelper;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// The injected context that PostProcessPayment writes the JSON to and then flushes and
        /// ends.
        /// </summary>
        private readonly HttpContextBase _httpContext;
        private readonly OrderSettings _orderSettings;
        private readonly ILogger _logger;
        #region Ctor
        /// <summary>
        /// Constructor
        /// </summary>
        public SylebexProcessor(SylebexSettings sylebexSettings,
            ISylebexService sylebexService,
            ISylebexApiService sylebexApiService,
            SylebexObjectContext sylebexObjectContext,
            IWorkContext workContext,
            IOrderService orderService,
            ISettingService settingService,
            ICurrencyService currencyService,
            ICustomerService customerService,
            CurrencySettings currencySettings,
            IWebHelper webHelper,
            ILogger logger,
            IStoreService storeService,
            OrderSettings orderSettings,
            HttpContextBase httpContext,
            IPaymentService paymentService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService)
        {
            this._logger = logger;
            this._storeService = storeService;
            this._httpContext = httpContext;
            this._webHelper = webHelper;
            this._workContext = workContext;
            this._orderService = orderService;
            this._orderSettings = orderSettings;
            this._settingService = settingService;
            this._currencyService = currencyService;
            this._currencySettings = currencySettings;
            this._customerService = customerService;
            this._localizationService = localizationService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._paymentService = paymentService;
            this._sylebexService = sylebexService;
            this._sylebexSettings = sylebexSettings;
            this._sylebexApiService = sylebexApiService;
            this._sylebexObjectContext = sylebexObjectContext;
        }




        #endregion

        #region Properties
        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            // Standard, so card data is entered in the store's own payment form and reaches
            // ProcessPayment in the request.
            get { return PaymentMethodType.Standard; }
        }

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid
        {
            get { return true; }
        }
        public RecurringPaymentType RecurringPaymentType
        {
            get { return RecurringPaymentType.Manual; }
        }
        #endregion

        /// <summary>
        /// Gets a route for configuration
        /// </summary>
        /// <param name="actionName">Action name</param>
        /// <param name="controllerName">Controller name</param>
        /// <param name="routeValues">Route values</param>
        public void GetConfigurationRoute(out string actionName, out string controllerName, out RouteValueDictionary routeValues)
        {
            actionName = "Configure";
            controllerName = "Sylebex";
            // area is null so the route resolves outside any MVC area, and Namespaces keeps lookup
            // inside the plugin's controllers.
            routeValues = new RouteValueDictionary { { "Namespaces", "Sylebex.Plugin.Payment.Controllers" }, { "area", null } };
        }

        /// <summary>
        /// Gets a route for payment info
        /// </summary>
        /// <param name="actionName">Action name</param>
        /// <param name="controllerName">Controller name</param>
        /// <param name="routeValues">Route values</param>
        public void GetPaymentInfoRoute(out string actionName, out string controllerName, out RouteValueDictionary routeValues)
        {
            actionName = "PaymentInfo";
            controllerName = "Sylebex";
            routeValues = new RouteValueDictionary { { "Namespaces", "Sylebex.Plugin.Payment.Controllers" }, { "area", null } };
        }

        public CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            throw new NotImplementedException("Not Implemented: CancelRecurringPayment");
        }


        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public bool CanRePostProcessPayment(Order order)
        {
            // False, so an order whose 3D step was left unfinished is not offered a repeat of
            // post-processing.
            return false;
        }

        public CapturePaymentResult Capture(CapturePaymentRequest capturePaymentRequest)
        {
            throw new NotImplementedException("Not Implemented: Capture");
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>Additional handling fee</returns>
        public decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart)
        {
            // When the merchant bears the fees, no surcharge is added and the stored commission is
            // never read.
            if (_sylebexSettings.MerchantPayFees) return decimal.Zero;
            // The commission is a fraction of the cart total: a cart total of 200 with a
            // commission of 0.02 gives a fee of 4.
            var comission = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Comission);
            // The total is nullable, and .Value throws InvalidOperationException when no total can
            // be computed.
            decimal subTotal = _orderTotalCalculationService.GetShoppingCartTotal(cart, false, false).Value;
            return SylebexHelper.ToDecimal(subTotal * comission);
        }

        public void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // Only the 3D branch of ProcessPayment saves a redirect response. Without one the
            // method returns and leaves the HTTP response untouched.
            var response = SylebexHelper.Get3DRedirctResponse();
            if (string.IsNullOrEmpty(response)) return;

            var returnUrl = _webHelper.GetStoreLocation(false) + "Sylebex/SecureRequest";

            // Under one-page checkout the redirect target goes back as a JSON body rather than as
            // an HTTP redirect.
            if (_orderSettings.OnePageCheckoutEnabled)
            {
                object objResponse = new { redirecturl = returnUrl };
                // When Use7SpikesIntegration is on, the JSON also carries error = true alongside
                // redirecturl.
                if (_sylebexSettings.Use7SpikesIntegration)
                    objResponse = new { error = true, redirecturl = returnUrl };
                postProcessPaymentRequest.Order.OrderStatus = OrderStatus.Pending;
                var serializer = new JavaScriptSerializer();
                var json = serializer.Serialize(objResponse);
                _httpContext.Response.ContentType = "application/json; charset=utf-8";
                _httpContext.Response.Write(json);
            }
            else
                HttpContext.Current.Response.Redirect(returnUrl);
            // Flush sends the JSON, and End stops the rest of the request pipeline by throwing
            // ThreadAbortException, so nothing else can write to the response.
            _httpContext.Response.Flush();
            _httpContext.Response.End();
        }


        public ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest)
        {

            var result = new ProcessPaymentResult();
            var customer = _customerService.GetCustomerById(processPaymentRequest.CustomerId);
            // A missing customer throws instead of returning an error result, which aborts order
            // placement.
            if (customer == null) throw new Exception(_localizationService.GetResource("Sylebex.Customer.Null"));
            string firstName = customer.GetAttribute<string>(SystemCustomerAttributeNames.FirstName);
            string lastName = customer.GetAttribute<string>(SystemCustomerAttributeNames.LastName);
            // Requires at least one saved address: ElementAt(0) throws when the customer has none,
            // before any billing fallback is tried.
            string phoneNumber = customer.Addresses.ElementAt(0).PhoneNumber;
            string email = customer.Email;

            var billingAddress = customer.BillingAddress;

            // Each blank profile value is replaced by the billing address's value. A value that is
            // already present is not overwritten.
            if (string.IsNullOrWhiteSpace(email))
                email = billingAddress.Email;

            if (string.IsNullOrWhiteSpace(phoneNumber))
                phoneNumber = billingAddress.PhoneNumber;

            if (string.IsNullOrWhiteSpace(firstName))
                firstName = billingAddress.FirstName;

            if (string.IsNullOrWhiteSpace(lastName))
                lastName = billingAddress.LastName;

            // Any field still empty after the fallbacks stops checkout with a localized exception,
            // checked in the order first name, last name, phone, email.
            if (string.IsNullOrEmpty(firstName)) throw new Exception(_localizationService.GetResource("Sylebex.Customer.MissingFirstName"));
            if (string.IsNullOrEmpty(lastName)) throw new Exception(_localizationService.GetResource("Sylebex.Customer.MissingLastName"));
            if (string.IsNullOrEmpty(phoneNumber)) throw new Exception(_localizationService.GetResource("Sylebex.Customer.MissingPhoneNumber"));
            if (string.IsNullOrEmpty(email)) throw new Exception(_localizationService.GetResource("Sylebex.Customer.MissingEmail"));

            // Installment, total, commission and fees come from the API service's stored payment
            // info, not from the nop request.
            int installment = _sylebexApiService.GetPaymentInfo<int>(PaymentSessionField.Installment);
            decimal orderTotal = processPaymentRequest.OrderTotal;
            var currency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId).CurrencyCode;
            // A store currency coded TL, in any letter case, is sent as TRY.
            if (currency.ToLowerInvariant() == "tl")
                currency = "TRY";

            // The first six digits form the BIN used for the commission and card lookups. A card
            // number shorter than six characters throws here, outside the try block.
            string binNumber = processPaymentRequest.CreditCardNumber.Substring(0, 6);
            decimal total = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Total);
            // With merchant-paid fees the commission is zero, so the expected amount equals the
            // stored total.
            decimal comission = _sylebexSettings.MerchantPayFees ? decimal.Zero : _sylebexApiService.GetCommission(binNumber, installment);

            // The surcharge is recomputed from the BIN-based commission rather than taken from the
            // stored payment info.
            decimal fee = total * comission;
            decimal amountFee = fee + total;
            // Example: a total of 100 with commission 0.03 gives a fee of 3 and an expected amount
            // of 103. A request total of 103.005 passes; 103.02 differs by 0.02 and is refused.
            if (Math.Abs(orderTotal - amountFee) > 0.01m)
            {
                // The log keeps the stored total, the requested amount, the recomputed amount, the
                // rate and the fee, while the shopper sees only a generic message.
                var obj = new { orderTotal = total, requestAmount = orderTotal, calculatedAmount = amountFee, fee = comission, feeAmount = fee };
                var serializer = new JavaScriptSerializer();
                var json = serializer.Serialize(obj);
                _logger.Error($"Error in total calculation: {json}");
                throw new Exception(_localizationService.GetResource("Sylebex.PaymentError"));
            }

            // The payment title combines the customer's full name with the stored total, before
            // commission, and the currency code.
            var title = $"{customer.GetFullName()} - {total}{currency}";

            // Amount is the request's order total with commission included. PassiveData carries
            // the order GUID, and ReturnUrl is the SecureResponse route built from the store
            // location.
            var request = new SylebexPaymentRequest()
            {
                Amount = orderTotal,
                CurrencyCode = currency,
                Installment = installment,
                CustomerFirstName = firstName,
                CustomerLastName = lastName,
                CustomerEmail = email,
                CustomerPhone = phoneNumber,
                CardCVC = processPaymentRequest.CreditCardCvv2,
                CardHolder = processPaymentRequest.CreditCardName,
                CardNumber = processPaymentRequest.CreditCardNumber,
                CardExpiryYear = processPaymentRequest.CreditCardExpireYear,
                CardExpiryMonth = processPaymentRequest.CreditCardExpireMonth,
                PassiveData = processPaymentRequest.OrderGuid.ToString(),
                PaymentTitle = title,
                ReturnUrl = _webHelper.GetStoreLocation(false) + "Sylebex/SecureResponse"
            };

            var requires3dSecure = _sylebexApiService.Use3DSecure();

            // Pending is the starting status, and only a successful non-redirect payment below
            // raises it to Paid.
            result.NewPaymentStatus = PaymentStatus.Pending;
            try
            {
                var response = requires3dSecure ? _sylebexApiService.Pay3D(request) : _sylebexApiService.Pay(request);
                // Only a successful 3D call that returns redirect HTML leaves here. A successful
                // 3D call without a redirect falls through and is recorded as paid with Is3D
                // false.
                if (requires3dSecure && response.Success && response.Is3DResponse)
                {
                    // The card number is masked before the request is stored, so the saved request
                    // does not hold the full number.
                    processPaymentRequest.CreditCardNumber = _paymentService.GetMaskedCreditCardNumber(processPaymentRequest.CreditCardNumber);

                    // The saved HTML is what PostProcessPayment later looks for. The result goes
                    // back Pending, with no transaction id and no errors.
                    SylebexHelper.Save3DRedirctResponse(response.Html);
                    SylebexHelper.Save3DPaymentRequest(processPaymentRequest);
                    return result;
                }

                if (response.Success)
                {
                    // A card lookup by BIN supplies the issuer, network and fallback bank code for
                    // the stored record.
                    var card = _sylebexApiService.GetCardInfo(binNumber);
                    // The bank code in the payment response wins, and the BIN lookup's code is
                    // used only when the response has none.
                    var bankCode = response.BankCode ?? card.BankCode;

                    processPaymentRequest.SetBank(bankCode);
                    result.CaptureTransactionId = response.TransactionId;
                    result.CaptureTransactionResult = response.Message;
                    result.NewPaymentStatus = PaymentStatus.Paid;

                    // Comission and Fees are read here from the stored payment info, so this
                    // record must be built before that info is reset below.
                    _sylebexService.SavePaymentInfo(new PaymentInfo()
                    {
                        OrderGuid = processPaymentRequest.OrderGuid,
                        Amount = response.Amount,
                        BankCode = bankCode,
                        CardIssuer = card.Issuer,
                        CardNetwork = card.Network,
                        CardBankCode = card.BankCode,
                        Comission = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Comission),
                        Fees = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Fees),
                        Installment = response.Installment,
                        Is3D = false,
                        Transaction = response.TransactionId,
                        CurrencyRate = response.ExchangeRate,
                        SourceCurrency = response.Currency,
                        TargetCurrency = response.ExcahngeCurrency,
                        CreatedOn = DateTime.Now
                    });
                    // Runs only after the record is saved, because clearing first would lose the
                    // commission and fees read above.
                    _sylebexApiService.ClearCache();
                    _sylebexApiService.ResetPaymentInfo();
                }
                else
                {
                    // A declined payment surfaces the gateway's message as the checkout error, and
                    // the status stays Pending.
                    result.AddError(response.Message);
                }
            }
            catch (ArgumentNullException ex)
            {
                // Argument-null failures keep the raw message in CaptureTransactionResult and show
                // the shopper a generic localized error.
                result.CaptureTransactionResult = ex.Message;
                result.AddError(_localizationService.GetResource("Sylebex.InvalidRequest"));
            }
            catch (Exception ex)
            {
                // Any other failure, including a call to the card lookup, is logged as fatal and
                // its message is shown as the checkout error.
                _logger.Fatal($"Sylebex: {ex.Message}", ex);
                result.AddError(ex.Message);
            }
            return result;
        }

        public RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();

            var order = refundPaymentRequest.Order;
            string transactionID = order.CaptureTransactionId;

            // Without a capture transaction id nothing is sent to the API, and the order gets no
            // note.
            if (string.IsNullOrEmpty(transactionID))
            {
                _logger.Fatal($"Cannot refund the order #{order.Id} because the transacction id is unknown");
                result.AddError(_localizationService.GetResource("Sylebex.MissingTransactionId"));
                return result;
            }

            try
            {
                var response = _sylebexApiService.Refund(transactionID, refundPaymentRequest.AmountToRefund);
                // A refund at or above the order total counts as full. On a 100 order, refunding
                // 100 gives Refunded and refunding 40 gives PartiallyRefunded.
                var isFullRefund = refundPaymentRequest.AmountToRefund >= refundPaymentRequest.Order.OrderTotal;
                if (response.Success)
                {
                    result.NewPaymentStatus = isFullRefund ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
                    // A successful refund adds a note the customer can see, with the amount and
                    // the refund transaction id.
                    order.OrderNotes.Add(new OrderNote()
                    {
                        OrderId = order.Id,
                        DisplayToCustomer = true,
                        CreatedOnUtc = DateTime.UtcNow,
                        Note = string.Format(_localizationService.GetResource("Sylebex.RedundSucceeded"), refundPaymentRequest.AmountToRefund, response.TransactionId)
                    });
                    _orderService.UpdateOrder(order);
                }
                else
                {
                    // A failed refund adds a note hidden from the customer, with the error code,
                    // amount, message and transaction id. The order is saved before the error is
                    // returned.
                    order.OrderNotes.Add(new OrderNote()
                    {
                        OrderId = order.Id,
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow,
                        Note = string.Format(_localizationService.GetResource("Sylebex.RedundFiled"), response.ErrorCode, refundPaymentRequest.AmountToRefund, response.Message, response.TransactionId)
                    });
                    _orderService.UpdateOrder(order);
                    result.AddError(response.Message);
                }
            }
            catch (ArgumentNullException)
            {
                // Argument-null, network and other failures each map to their own localized
                // message, and only the last two are logged.
                result.AddError(_localizationService.GetResource("Sylebex.InvalidRequest"));
            }
            catch (WebException wex)
            {
                _logger.Fatal("Error on connecting to Sylebex", wex);
                result.AddError(_localizationService.GetResource("Sylebex.ServerError"));
            }
            catch (Exception ex)
            {
                _logger.Fatal("Error on connecting to Sylebex", ex);
                result.AddError(_localizationService.GetResource("Sylebex.InvalidResponse"));
            }

            return result;
        }

        public VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();

            // Unlike Refund, a missing transaction id is not rejected here, so the value goes
            // straight to the API call.
            var transactionId = voidPaymentRequest.Order.CaptureTransactionId;

            try
            {
                var response = _sylebexApiService.Cancel(transactionId);
                if (response.Success)
                {
                    // Only a successful cancel sets Voided. A failure leaves the status unset and
                    // returns the gateway's message.
                    result.NewPaymentStatus = PaymentStatus.Voided;
                }
                else
                {
                    result.AddError(response.Message);
                }
            }
            catch (ArgumentNullException)
            {
                result.AddError(_localizationService.GetResource("Sylebex.InvalidRequest"));
            }
            catch (WebException wex)
            {
                _logger.Fatal("Error on connecting to Sylebex", wex);
                result.AddError(_localizationService.GetResource("Sylebex.ServerError"));
            }
            catch (Exception ex)
            {
                _logger.Fatal("Error on connecting to Sylebex", ex);
                result.AddError(_localizationService.GetResource("Sylebex.InvalidResponse"));
            }
            return result;
        }

        public ProcessPaymentResult ProcessRecurringPayment(ProcessPaymentRequest processPaymentRequest)
        {
            // Returns an empty result without contacting the API.
            return new ProcessPaymentResult();
        }

        public Type GetControllerType()
        {
            return typeof(SylebexController);
        }

        public bool HidePaymentMethod(IList<ShoppingCartItem> cart)
        {
            // The method is never hidden, whatever the cart holds.
            return false;
        }

        public override void Install()
        {
            // Locale resources go in first, then the object context's install, then the base
            // registration. Uninstall follows the same order.
            SylebexLocales.Install(this);
            _sylebexObjectContext.Install();
            base.Install();
        }

        public override void Uninstall()
        {
            SylebexLocales.Uninstall(this);
            _sylebexObjectContext.Uninstall();
            base.Uninstall();
        }

    }
}
