/*
 * Runs a payment plugin for a nopCommerce store: admin configuration per store scope, Ajax lookups
 * during checkout, validation and construction of the payment request, and the 3D Secure round
 * trip. Checkout state is shared through the session payment info held by _sylebexApiService.
 * UpdateCommission, CardInfo and SaveSylebexPaymentInfo write that state, and SecureResponse reads
 * it back when the 3D result arrives. PaymentInfo renders the form and resets that state,
 * ValidatePaymentForm checks the posted form, and GetPaymentInfo builds the request and saves the
 * session values, in that order. After the bank redirect, SecureRequest serves the stored redirect
 * page once, and SecureResponse verifies the hash and totals before marking the order authorized
 * or cancelling and reordering it.
 */
using Autofac;
using FluentValidation.Results;
using Sylebex.Plugin.Payment.Domain;
using Sylebex.Plugin.Payment.Extensions;
using Sylebex.Plugin.Payment.Models;
using Sylebex.Plugin.Payment.Services;
using Sylebex.Plugin.Payment.Services.Data;
using Sylebex.Plugin.Payment.Validators;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.UI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Web.Mvc;

namespace Sylebex.Plugin.Payment.Controllers
{
    /// <summary>
    /// Payment controller. Its [NonAction] overrides GetPaymentInfo and ValidatePaymentForm are
    /// called by the platform's checkout, while the remaining public methods are routed actions.
    /// </summary>
    public class SylebexController : BaseNopPaymentController
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly IOrderService _orderService;
        private readonly OrderSettings _orderSettings;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;

        private readonly CurrencySettings _currencySettings;
        private readonly ICurrencyService _currencyService;
        private readonly HttpContextBase _httpContext;
        private readonly ICustomerService _customerService;
        private readonly IEncryptionService _encryptionService;
        private readonly ILogger _logger;
        /// <summary>
        /// Settings injected at construction, which most actions read; Configure and PaymentInfo
        /// load a store-scoped copy through _settingService instead.
        /// </summary>
        private readonly SylebexSettings _sylebexSettings;
        private readonly ISylebexService _sylebexService;
        /// <summary>
        /// Holds the session payment info (bin, installment, commission, totals, fees) written
        /// during checkout and read again in SecureResponse, plus the card, bank and commission
        /// lookups.
        /// </summary>
        private readonly ISylebexApiService _sylebexApiService;

        #region Constructor

        /// <summary>
        /// Only stores the injected services, so constructing the controller calls none of them.
        /// </summary>
        public SylebexController(SylebexSettings settings,
            IWorkContext workContext, IStoreContext storeContext, IStoreService storeService, ISettingService settingService,
            OrderSettings orderSettings, IOrderService orderService, HttpContextBase httpContext,
            CurrencySettings currencySettings, ICurrencyService currencyService,
            ISylebexService sylebexService, ISylebexApiService sylebexApiService,
            ICustomerService customerService, IEncryptionService encryptionService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IOrderProcessingService orderProcessingService,
            ILocalizationService localizationService,
            ILogger logger
        )
        {
            this._logger = logger;
            this._sylebexSettings = settings;

            this._storeContext = storeContext;
            this._workContext = workContext;
            this._storeService = storeService;
            this._settingService = settingService;
            this._orderService = orderService;
            this._currencySettings = currencySettings;
            this._currencyService = currencyService;
            this._orderSettings = orderSettings;
            this._httpContext = httpContext;
            this._localizationService = localizationService;
            this._sylebexApiService = sylebexApiService;
            this._customerService = customerService;
            this._encryptionService = encryptionService;
            this._sylebexService = sylebexService;
            this._orderProcessingService = orderProcessingService;
            this._orderTotalCalculationService = orderTotalCalculationService;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Builds the admin form from the settings of the active store scope. Scope 0 means all
        /// stores, and only for a specific store (scope &gt; 0) are the override flags filled, each
        /// one true when that setting has its own stored value for the store.
        /// </summary>
        [AdminAuthorize]
        [ChildActionOnly]
        public ActionResult Configure()
        {
            var model = new ConfigurationModel();
            int storeScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            var settings = _settingService.LoadSetting<SylebexSettings>(storeScope);
            model.ApiUsername = settings.ApiUsername;
            model.ApiPassword = settings.ApiPassword;
            model.ApiEndpoint = settings.ApiEndpoint;
            model.ExtraCss = settings.ExtraCss;

            model.Force3DSecure = settings.Force3DSecure;
            model.Force3DForDebit = settings.Force3DForDebit;
            model.Enable3DSecure = settings.Enable3DSecure;
            model.EnableInstallment = settings.EnableInstallment;
            model.UseDropListInstallment = settings.UseDropListInstallment;
            model.Use7SpikesIntegration = settings.Use7SpikesIntegration;
            model.LocalizeCashPaymentOption = settings.LocalizeCashPaymentOption;
            model.CashPaymentLocalizationResource = settings.CashPaymentLocalizationResource;
            model.EnableDebugging = settings.EnableDebugging;

            model.MerchantPayFees = settings.MerchantPayFees;

            // Shows this server's address as reported by GetHostIPAddress, next to the stored
            // settings.
            model.ServerIP = GetHostIPAddress();
            model.ActiveStoreScopeConfiguration = storeScope;

            if (storeScope > 0)
            {
                model.ApiUsername_OverrideForStore = _settingService.SettingExists(settings, x => x.ApiUsername, storeScope);
                model.ApiPassword_OverrideForStore = _settingService.SettingExists(settings, x => x.ApiPassword, storeScope);
                model.ApiEndpoint_OverrideForStore = _settingService.SettingExists(settings, x => x.ApiEndpoint, storeScope);
                model.ExtraCss_OverrideForStore = _settingService.SettingExists(settings, x => x.ExtraCss, storeScope);
                model.Force3DSecure_OverrideForStore = _settingService.SettingExists(settings, x => x.Force3DSecure, storeScope);
                model.Force3DForDebit_OverrideForStore = _settingService.SettingExists(settings, x => x.Force3DForDebit, storeScope);
                model.Enable3DSecure_OverrideForStore = _settingService.SettingExists(settings, x => x.Enable3DSecure, storeScope);
                model.EnableInstallment_OverrideForStore = _settingService.SettingExists(settings, x => x.EnableInstallment, storeScope);
                model.UseDropListInstallment_OverrideForStore = _settingService.SettingExists(settings, x => x.UseDropListInstallment, storeScope);
                model.Use7SpikesIntegration_OverrideForStore = _settingService.SettingExists(settings, x => x.Use7SpikesIntegration, storeScope);
                model.LocalizeCashPaymentOption_OverrideForStore = _settingService.SettingExists(settings, x => x.LocalizeCashPaymentOption, storeScope);
                model.CashPaymentLocalizationResource_OverrideForStore = _settingService.SettingExists(settings, x => x.CashPaymentLocalizationResource, storeScope);
                model.EnableDebugging_OverrideForStore = _settingService.SettingExists(settings, x => x.EnableDebugging, storeScope);
                model.MerchantPayFees_OverrideForStore = _settingService.SettingExists(settings, x => x.MerchantPayFees, storeScope);
            }

            return View("~/Plugins/Sylebex.Plugin.Payment/Views/Configure.cshtml", model);
        }

        /// <summary>
        /// Invalid input re-renders the form from the stored settings, so the posted values are
        /// discarded rather than echoed back.
        /// </summary>
        [HttpPost]
        [AdminAuthorize]
        [ChildActionOnly]
        public ActionResult Configure(ConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return Configure();

            //load settings for a chosen store scope
            int storeScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            // Every posted value is copied onto the loaded settings first; the per-store save
            // calls below then decide, property by property, whether the value is stored for the
            // store, removed from the store, or stored for all stores.
            var settings = _settingService.LoadSetting<SylebexSettings>(storeScope);
            settings.ApiUsername = model.ApiUsername;
            settings.ApiPassword = model.ApiPassword;
            settings.ApiEndpoint = model.ApiEndpoint;
            settings.ExtraCss = model.ExtraCss;
            settings.EnableInstallment = model.EnableInstallment;
            settings.Force3DSecure = model.Force3DSecure;
            settings.Force3DForDebit = model.Force3DForDebit;
            settings.Enable3DSecure = model.Enable3DSecure;
            settings.UseDropListInstallment = model.UseDropListInstallment;
            settings.Use7SpikesIntegration = model.Use7SpikesIntegration;
            settings.LocalizeCashPaymentOption = model.LocalizeCashPaymentOption;
            settings.CashPaymentLocalizationResource = model.CashPaymentLocalizationResource;
            settings.EnableDebugging = model.EnableDebugging;
            settings.MerchantPayFees = model.MerchantPayFees;

            // The final false argument skips clearing the settings cache on each of these fourteen
            // saves, so the single ClearCache call below does it once after all of them.
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ApiUsername, model.ApiUsername_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ApiPassword, model.ApiPassword_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ApiEndpoint, model.ApiEndpoint_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ExtraCss, model.ExtraCss_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.Force3DSecure, model.Force3DSecure_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.Force3DForDebit, model.Force3DForDebit_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.Enable3DSecure, model.Enable3DSecure_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.EnableInstallment, model.EnableInstallment_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.Use7SpikesIntegration, model.Use7SpikesIntegration_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.UseDropListInstallment, model.UseDropListInstallment_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.LocalizeCashPaymentOption, model.LocalizeCashPaymentOption_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.CashPaymentLocalizationResource, model.CashPaymentLocalizationResource_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.EnableDebugging, model.EnableDebugging_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.MerchantPayFees, model.MerchantPayFees_OverrideForStore, storeScope, false);

            //now clear settings cache
            _settingService.ClearCache();

            // The message goes into TempData through AddNotification, so it is still shown after
            // this child action re-renders.
            SuccessNotification(_localizationService.GetResource("Admin.Plugins.Saved"));

            // Re-rendering reloads the settings, so the form shows the values that were actually
            // stored.
            return Configure();
        }
        

        #endregion

        #region Ajax Functions

        /// <summary>
        /// Ajax lookup by card bin. The bin is stored in the session payment info before the API is
        /// asked, so it is kept even if the lookup then fails.
        /// </summary>
        public ActionResult CardInfo(string bin)
        {
            try
            {
                _sylebexApiService.SetPaymentInfo(PaymentSessionField.Bin, bin);
                var ret = _sylebexApiService.GetCardInfo(bin);
                return Json(ret);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the API's bank list as JSON; any failure becomes an HTTP 500 response carrying
        /// the exception message.
        /// </summary>
        public ActionResult Options ()
        {
            try
            {
                var ret = _sylebexApiService.GetAllBank();
                return Json(ret);
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }


        /// <summary>
        /// Expects form fields bin (required), bank and installment. A missing bin, an installment
        /// below 1, or any API failure all produce success false with an empty error, never an
        /// error status.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateCommission()
        {
            var formValues = Request.Form;
            object ret;
            int installment = 1;
            string bankCode = null;
            decimal comission = default(decimal);

            try
            {
                if (string.IsNullOrWhiteSpace(formValues["bin"])) throw new Exception("Invalid request");
                string bin = formValues["bin"];
                if (formValues["bank"] != null) bankCode = formValues["bank"];
                // An absent field keeps the default 1, while a non-numeric value makes TryParse
                // write 0 into installment, which the check below rejects.
                if (formValues["installment"] != null) int.TryParse(formValues["installment"], out installment);
                if (installment < 1)
                {
                    throw new Exception("Invalid request");
                }
                // When the merchant pays the fees, the commission is zero and the API is not
                // called. Otherwise it is the value the API returns for this bin and installment
                // count.
                comission = _sylebexSettings.MerchantPayFees ? decimal.Zero : _sylebexApiService.GetCommission(bin, installment);
                // Bin, installment and commission are stored only after all checks passed, so a
                // rejected request leaves the earlier session values in place.
                _sylebexApiService.SetPaymentInfo(PaymentSessionField.Bin, bin);
                _sylebexApiService.SetPaymentInfo(PaymentSessionField.Installment, installment);
                _sylebexApiService.SetPaymentInfo(PaymentSessionField.Comission, comission);
                ret = new { success = true, error = "" };
            }
            catch (Exception)
            {
                ret = new { success = false, error = "" };
            }

            return Json(ret, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region utilities

        /// <summary>
        /// Totals the customer's cart through the order total service and yields zero when the
        /// service returns no total. withComission is passed as the service's third argument, so
        /// total and grandTotal elsewhere differ only by what that flag adds. With convertCurrency
        /// false, the result stays in the primary store currency.
        /// </summary>
        protected decimal GetOrderTotal(bool withComission, bool convertCurrency)
        {
            var workingCurrency = _workContext.WorkingCurrency;
            // Only items of type ShoppingCart count; the customer's other cart types, such as a
            // wishlist, are skipped.
            var cart = _workContext.CurrentCustomer.ShoppingCartItems.Where(sci => sci.ShoppingCartType == ShoppingCartType.ShoppingCart).ToList();
            decimal? total = _orderTotalCalculationService.GetShoppingCartTotal(cart, false, withComission);
            if (total.HasValue && convertCurrency)
                total = _currencyService.ConvertFromPrimaryStoreCurrency(total.Value, workingCurrency);

            return total ?? decimal.Zero;
        }

        #endregion

        #region Validate

        /// <summary>
        /// Child action for the checkout payment step. It first clears the API cache and resets the
        /// session payment info, so bin, commission and installment from an earlier attempt don't
        /// carry over into this one.
        /// </summary>
        [ChildActionOnly]
        public ActionResult PaymentInfo()
        {

            this._sylebexApiService.ClearCache();
            this._sylebexApiService.ResetPaymentInfo();

            int storeScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            var settings = _settingService.LoadSetting<SylebexSettings>(storeScope);
            var model = new PaymentInfoModel();

            var currency = _workContext.WorkingCurrency;

            // The displayed total leaves out the extra fee, is converted to the working currency
            // and is rounded to two decimals, for example 100.456 becomes 100.46.
            model.Total = Math.Round(GetOrderTotal(false, true), 2);
            model.Currency = currency;
            // Offers fifteen expiry years, starting with the current one.
            for (int i = 0; i < 15; i++)
            {
                string year = Convert.ToString(DateTime.Now.Year + i);
                model.ExpireYears.Add(new SelectListItem() { Text = year, Value = year });
            }
            for (int i = 1; i <= 12; i++)
            {
                // Labels are zero-padded ("03") while values stay unpadded ("3"), so the posted
                // ExpireMonth parses directly with int.Parse.
                string text = (i < 10) ? "0" + i : i.ToString();
                model.ExpireMonths.Add(new SelectListItem { Text = text, Value = i.ToString() });
            }

            var values = this.Request.Form;
            model.CardholderName = values["CardholderName"];
            model.CardNumber = values["CardNumber"];
            model.CardCode = values["CardCode"];
            // A missing Installment defaults to 1; a present but non-numeric value makes int.Parse
            // throw.
            model.Installment = int.Parse(values["Installment"] ?? "1");
            model.Settings = settings;
            // 3D is offered when it is either forced or enabled in the injected settings.
            model.Use3D = _sylebexSettings.Force3DSecure || _sylebexSettings.Enable3DSecure;

            
            return View("~/Plugins/Sylebex.Plugin.Payment/Views/PaymentInfo.cshtml", model);
        }


        /// <summary>
        /// Turns the posted form into the platform's payment request after validation. It looks up
        /// card details, writes the session payment info through SaveSylebexPaymentInfo, then
        /// attaches total, grand total, currency, issuer, 3D flag and installment to the request.
        /// </summary>
        [NonAction]
        public override ProcessPaymentRequest GetPaymentInfo(FormCollection form)
        {
            // use3D starts from Force3DSecure and changes only when the form carries a Use3D
            // value.
            bool use3D = _sylebexSettings.Force3DSecure;
            int inst = 1;
            string bank = string.IsNullOrWhiteSpace(form["Bank"]) ? null : form["Bank"].Trim();
            string gateWay = string.IsNullOrWhiteSpace(form["GateWay"]) ? null : form["GateWay"].Trim();

            //currencies
            var primaryCurrency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId);
            // The request currency is the primary store currency, matching the unconverted totals
            // computed below.
            string currency = primaryCurrency.CurrencyCode;

            // A non-numeric Installment makes TryParse write 0, and that 0 is passed on as the
            // installment count.
            if (!string.IsNullOrEmpty(form["Installment"])) int.TryParse(form["Installment"], out inst);

            // Only the first comma-separated value counts, because an MVC checkbox posts
            // "true,false" when ticked. A value that fails to parse sets use3D to false, not back
            // to the forced default.
            if (!string.IsNullOrEmpty(form["Use3D"])) bool.TryParse(form["use3D"].Split(',')[0], out use3D);

            var paymentRequest = new ProcessPaymentRequest
            {
                CreditCardName = form["CardholderName"],
                CreditCardNumber = form["CardNumber"],
                CreditCardExpireMonth = int.Parse(form["ExpireMonth"]),
                CreditCardExpireYear = int.Parse(form["ExpireYear"]),
                CreditCardCvv2 = form["CardCode"]
            };

            // The bin is the first six characters of the card number, or the whole number if it is
            // shorter; for example, a 4-character input yields all 4.
            string bin = paymentRequest.CreditCardNumber.Substring(0,Math.Min(6,paymentRequest.CreditCardNumber.Length));
            var cardInfo = this._sylebexApiService.GetCardInfo(bin);
            var bankInfo = this._sylebexApiService.GetBankByBin(bin);
            var comission = this._sylebexApiService.GetCommission(bin, inst);

            // total leaves out and grandTotal includes what the flag adds; both stay in the
            // primary store currency.
            var total = GetOrderTotal(false, false);
            var grandTotal = GetOrderTotal(true,false);
            // Saved before the request is returned, so SecureResponse can later read the bin,
            // total, fees and commission of this attempt.
            SaveSylebexPaymentInfo(bin, inst, use3D, bank, gateWay);
            
            paymentRequest.SetTotal(total);
            paymentRequest.SetGrandTotal(grandTotal);
            paymentRequest.SetCurrency(currency);
            paymentRequest.SetCardIssuer(cardInfo.Issuer);
            // The 3D flag on the request comes from _sylebexApiService.Use3DSecure(), not directly
            // from use3D, which was only stored in the session payment info above.
            paymentRequest.SetUse3D(_sylebexApiService.Use3DSecure());
            paymentRequest.SetInstallment(inst);

            return paymentRequest;
        }

        /// <summary>
        /// Turns each validation failure into its message; an empty list lets checkout continue.
        /// </summary>
        [NonAction]
        public override IList<string> ValidatePaymentForm(FormCollection form)
        {
            var warnings = new List<string>();

            var validationResult = ValidateSylebexForm(form);

            foreach (var error in validationResult.Errors)
                warnings.Add(error.ErrorMessage);

            return warnings;
        }

        /// <summary>
        /// Builds a PaymentInfoModel from the trimmed form fields and runs PaymentInfoValidator on
        /// it. Bank, gateway and installment are taken from the form only when installments are
        /// enabled; otherwise they stay null, null and 1.
        /// </summary>
        [NonAction]
        public ValidationResult ValidateSylebexForm(FormCollection form)
        {
            var validator = new PaymentInfoValidator(_localizationService);
            var model = new PaymentInfoModel()
            {
                CardholderName = form["CardholderName"]?.Trim(),
                CardNumber = form["CardNumber"]?.Trim(),
                CardCode = form["CardCode"]?.Trim(),
                ExpireMonth = form["ExpireMonth"]?.Trim(),
                ExpireYear = form["ExpireYear"]?.Trim(),
                Bank = null,
                Gateway = null,
                Use3D = _sylebexSettings.Force3DSecure,
                Installment = 1,
                Commission = 0,
            };

            if (!string.IsNullOrWhiteSpace(form["Use3D"]))
            {
                bool parsedResult = false;
                // As in GetPaymentInfo, only the first comma-separated value counts, and an
                // unparsable value yields false.
                bool.TryParse(form["Use3D"].Split(',')[0].Trim(), out parsedResult);
                model.Use3D = parsedResult;
            }
            if (_sylebexSettings.EnableInstallment)
            {
                int installment = 1;
                // A blank or non-numeric Installment keeps 1 in the model, because the assignment
                // runs only when parsing succeeds.
                if (!string.IsNullOrWhiteSpace(form["Installment"]) && int.TryParse(form["Installment"].Trim(), out installment)
                    ) model.Installment = installment;
                model.Bank = form["Bank"]?.Trim();
                model.Gateway = form["GateWay"]?.Trim();
            }

            return validator.Validate(model);
        }

        #endregion

        #region 3D request response

        /// <summary>
        /// Serves the stored 3D redirect page once. It returns 404 when nothing is stored and
        /// clears the stored value before responding, so a reload also gets 404.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult SecureRequest()
        {
            string response = SylebexHelper.Get3DRedirctResponse();
            if (string.IsNullOrEmpty(response)) return HttpNotFound();
            SylebexHelper.Save3DRedirctResponse(null);
            return Content(response);
        }

        /// <summary>
        /// Receives the 3D result posted back after the bank step. It recomputes the hash over the
        /// posted fields, restores the stored request and the order, and checks status and amount.
        /// It then records the payment and marks the order authorized; any failure adds an order
        /// note, cancels and reorders a pending order, and returns the customer to checkout.
        /// Request validation is off so the posted fields aren't rejected by ASP.NET's markup
        /// check.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult SecureResponse()
        {
            var processPaymentResult = new ProcessPaymentResult();

            // The form is copied into a writable collection because hash and _csrf must be removed
            // before hashing.
            var values = new NameValueCollection(HttpContext.Request.Form);

            if (_sylebexSettings.EnableDebugging)
                _sylebexApiService.Debug("3D response", HttpContext.Request.Form.ToString());

            bool success = false;
            int installment = 0;
            Guid orderGuid = Guid.Empty;
            DateTime transactionTime = DateTime.Now;

            string type = values["type"];
            string errorMsg = values["ErrorMSG"];
            string transactionId = values["transaction_id"];
            string originalCurrency = values["original_currency"];
            string currency = values["currency"];
            decimal conversionRate = SylebexHelper.ToDecimal(values["conversion_rate"]);
            string hash = values["hash"];
            string errorCode = values["ErrorCode"];
            string bankCode = values["bank_id"];
            string total = values["total"];
            string originalTotal = values["original_total"];

            // The expected hash is computed over the remaining fields, so the received hash and
            // the _csrf token are taken out first.
            values.Remove("hash");
            values.Remove("_csrf");
            string garantiHash = _sylebexApiService.GenerateHash(values);
            // The bin comes from the session payment info written by CardInfo, UpdateCommission or
            // GetPaymentInfo.
            string bin = _sylebexApiService.GetPaymentInfo<string>(PaymentSessionField.Bin);
            var cardInfo = _sylebexApiService.GetCardInfo(bin);

            //restore original request
            var originalRequest = SylebexHelper.Get3DPaymentRequest();
            // The stored request is cleared right after reading, so a second post of the same
            // response finds none and ends in the catch below.
            SylebexHelper.Save3DPaymentRequest(null);

            // passive_data carries the order guid. new Guid throws on a missing or malformed value
            // before the try block, so such a post doesn't reach the error handling below.
            orderGuid = new Guid(values["passive_data"]);
            var order = _orderService.GetOrderByGuid(orderGuid);

            decimal receivedTotal = SylebexHelper.ToDecimal(originalTotal);

            // A missing or different hash ends here with a logged error and a redirect to
            // checkout, without touching the order. The comparison ignores case, so upper- and
            // lower-case hex digits match.
            if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(garantiHash) ||
                !string.Equals(garantiHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Error(String.Format("Sylebex: 3D response hash mismatch for order '{0}'", orderGuid));
                ErrorNotification(_localizationService.GetResource("Sylebex.PaymentError"));
                return RedirectToRoute("Checkout");
            }

            try
            {
                // A missing stored request or an unknown order is thrown into the catch, which
                // changes the order only when one was found.
                if (originalRequest == null) throw new Exception("Fail to retrieve original payment request.");
                if (order == null) throw new Exception(string.Format("Unrecofnized order with guid '{0}'.", orderGuid));

                // These are set before the remaining checks, so the catch below already finds them
                // on the order.
                order.CaptureTransactionId = transactionId;
                order.CaptureTransactionResult = errorMsg;

                // All four fields must be non-blank; a single empty value fails the whole
                // response.
                foreach (var val in new string[] { transactionId, type, originalTotal, originalCurrency })
                    if (string.IsNullOrWhiteSpace(val)) throw new Exception("Invalid response");

                // A missing or non-numeric status or installments value throws and lands in the
                // catch like any other failure.
                success = int.Parse(values["status"]) > 0; //1:success, 0:failed
                installment = Convert.ToInt32(values["installments"]);

                // The bank's error message becomes the exception message, so it ends up in the
                // order note written by the catch.
                if (!success) throw new Exception(errorMsg);

                var customer = _customerService.GetCustomerById(originalRequest.CustomerId);
                if (customer == null) throw new Exception(string.Format("Invalid customer id #{0}", originalRequest.CustomerId));

                // These values come from the session payment info saved before the redirect; fees
                // was stored as grandTotal minus total.
                decimal fees = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Fees);
                decimal comission = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Comission);
                decimal totalAmount = _sylebexApiService.GetPaymentInfo<decimal>(PaymentSessionField.Total);
                var primaryCurrency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId);

                //original order received total in primary store currency
                decimal amount = order.OrderTotal;
                string orderCurrency = order.CustomerCurrencyCode;

                // Both amounts are rounded to cents and may differ by at most 0.01. For example,
                // an order total of 150.00 against a received 149.99 passes, while 149.98 throws.
                amount = Math.Round(amount, 2);
                receivedTotal = Math.Round(receivedTotal, 2);
                if (Math.Abs(amount - receivedTotal) > 0.01M)
                    throw new Exception(string.Format("Error in order total calculation: [Order Total: {0} {1}, Fees: {2}, Received Total: {3} {4}, Exchange Rate: {5}]",
                        amount, primaryCurrency.CurrencyCode, fees, receivedTotal, originalCurrency, conversionRate));

                originalRequest.SetBank(bankCode);

                processPaymentResult.NewPaymentStatus = PaymentStatus.Authorized;
                processPaymentResult.CaptureTransactionId = transactionId;
                processPaymentResult.CaptureTransactionResult = errorMsg;

                // Saves one record for the successful 3D payment. It combines card data from the
                // bin lookup, fees and commission from the session, and currencies and rate from
                // the response.
                _sylebexService.SavePaymentInfo(new PaymentInfo
                {
                    OrderGuid = orderGuid,
                    Amount = amount,
                    BankCode = bankCode,
                    CardIssuer = cardInfo.Issuer,
                    CardNetwork = cardInfo.Network,
                    CardBankCode = cardInfo.BankCode,
                    Comission = comission,
                    Fees = fees,
                    Installment = installment,
                    Is3D = true,
                    Transaction = transactionId,
                    CurrencyRate = conversionRate,
                    SourceCurrency = originalCurrency,
                    TargetCurrency = currency,
                    CreatedOn = DateTime.Now
                });

                // Clears the session so the next checkout starts without this attempt's bin,
                // commission or totals.
                this._sylebexApiService.ClearCache();
                this._sylebexApiService.ResetPaymentInfo();

                // The order moves to Processing with payment Authorized, not Paid. UpdateOrder
                // then persists this together with the note and the transaction fields set
                // earlier.
                order.OrderStatus = OrderStatus.Processing;
                order.PaymentStatus = PaymentStatus.Authorized;
                order.OrderNotes.Add(new OrderNote
                {
                    OrderId = order.Id,
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow,
                    Note = string.Format("Transaction: {0}, Bank: {1}, Total: {2}, Currency: {3}, Exchange Rate: {4},Installments: {5}, 3D: Yes", transactionId, bankCode, total, currency, conversionRate, installment)
                });

                _orderService.UpdateOrder(order);

                string successRet = string.Format("Sylebex: Payment succeeded {{Order Id: {0}, Transaction: {1}}}", order.Id, transactionId);
                _logger.Information(successRet);

                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
            }
            catch (Exception ex)
            {
                // Only a found order is touched. Even when the stored request was missing, a known
                // order still gets a note and may be cancelled.
                if (order != null)
                {
                    //save the transaction details of a pending order
                    if (order.PaymentStatus == PaymentStatus.Pending)
                    {
                        order.CaptureTransactionId = transactionId;
                        order.CaptureTransactionResult = ex.Message;
                    }

                    order.OrderNotes.Add(new OrderNote
                    {
                        OrderId = order.Id,
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow,
                        Note = string.Format("Error in transaction '{0}'. Error: '{1}', Bank: {2}, Total: {3}, Currency: {4}, Exchange Rate: {5},Installments: {6}, 3D: Yes", transactionId, ex.Message, bankCode, total, currency, conversionRate, installment)
                    });

                    // A pending order that the platform allows to cancel is cancelled, with true
                    // passed as CancelOrder's notification argument. ReOrder then puts its items
                    // back into the customer's cart so checkout can be retried.
                    if (_orderProcessingService.CanCancelOrder(order) && order.PaymentStatus == PaymentStatus.Pending)
                    {
                        _orderProcessingService.CancelOrder(order, true);
                        _orderProcessingService.ReOrder(order);
                    }
                }

                // Logged at Fatal level with the exception. The customer returns to checkout with
                // the localized error kept in TempData for that next request.
                _logger.Fatal(String.Format("Sylebex: Payment failed for order '{0}', '{1}'", orderGuid, ex.Message), ex);
                ErrorNotification(_localizationService.GetResource("Sylebex.PaymentError"));
                return RedirectToRoute("Checkout");
            }
        }

        /// <summary>
        /// Admin-only way to render the payment form outside checkout. It runs PaymentInfo,
        /// including its reset of the session payment info.
        /// </summary>
        [AdminAuthorize]
        public ActionResult Test()
        {
            return PaymentInfo();
        }

        /// <summary>
        /// Returns only the localized failure text as plain content.
        /// </summary>
        public ActionResult OrderFail()
        {
            return Content(_localizationService.GetResource("Sylebex.FailMessage"));
        }
        #endregion

        /// <summary>
        /// Writes the session payment state that SecureResponse reads after the 3D redirect.
        /// Commission is zero when the merchant pays fees. Fees are the grand total minus the
        /// total, both in the primary store currency; for example, a total of 100 and a grand total
        /// of 103.50 store fees of 3.50.
        /// </summary>
        protected void SaveSylebexPaymentInfo(string bin, int installment, bool use3d, string bank, string gateway)
        {

            var bankInfo = this._sylebexApiService.GetBankByBin(bin);

            decimal comission = _sylebexSettings.MerchantPayFees ? decimal.Zero : this._sylebexApiService.GetCommission(bin, installment);
            decimal total = GetOrderTotal(false, false);
            decimal grandTotal = GetOrderTotal(true, false);
            //payment info in session
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Bin, bin);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Total, total);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Fees, grandTotal - total);
            // Bank and gateway are kept only for an installment above 0. A 0 can arrive when
            // GetPaymentInfo fails to parse the form value, and then both are stored as null.
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.BankCode, installment>0 ? bank:null);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Gateway, installment > 0 ? gateway : null);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Comission, comission);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Installment, installment);
            _sylebexApiService.SetPaymentInfo(PaymentSessionField.Use3D, use3d);
        }
        

        /// <summary>
        /// Resolves this machine's own host name and returns its first IPv4 address, falling back
        /// to the first address of any family. An empty address list makes the indexer throw.
        /// </summary>
        protected string GetHostIPAddress()
        {
            string strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            IPAddress addr = ipEntry.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ipEntry.AddressList[0];
            return addr.ToString();
        }
        #region Utilities
        /// <summary>
        /// Persists by default, so the message survives a redirect.
        /// </summary>
        protected virtual void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            AddNotification(NotifyType.Success, message, persistForTheNextRequest);
        }
        /// <summary>
        /// Displays the error notification.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="persistForTheNextRequest">A values indicating whether a message should be persisted for the next request.</param>
        protected virtual void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            AddNotification(NotifyType.Error, message, persistForTheNextRequest);
        }

        /// <summary>
        /// Displays the notification.
        /// </summary>
        /// <param name="type">Notification type.</param>
        /// <param name="message">The message.</param>
        /// <param name="persistForTheNextRequest">A values indicating whether a message should be persisted for the next request.</param>
        protected virtual void AddNotification(NotifyType type, string message, bool persistForTheNextRequest)
        {
            // Keeps one message list per notification type, under keys such as
            // "nop.notifications.Error".
            string dataKey = string.Format("nop.notifications.{0}", type);
            // TempData lasts until a later request reads it, so persisted messages still appear
            // after a redirect; ViewData only reaches the view rendered by this request.
            if (persistForTheNextRequest)
            {
                // The list is created on first use and appended to afterwards, so several messages
                // of one type accumulate.
                if (TempData[dataKey] == null)
                    TempData[dataKey] = new List<string>();
                ((List<string>)TempData[dataKey]).Add(message);
            }
            else
            {
                if (ViewData[dataKey] == null)
                    ViewData[dataKey] = new List<string>();
                ((List<string>)ViewData[dataKey]).Add(message);
            }
        }
        #endregion
    }
}
