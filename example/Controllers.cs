// The shop's part of the example: the checkout, checkout-completed, admin configuration, plug-in list, log
// and admin order pages that host the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace Sylebex.Example
{
    /// <summary>
    /// Runs the demo checkout against the one payment method the container supplies. It renders the
    /// cart with the plug-in's payment-info route, then validates and processes the posted form
    /// through the plug-in's own controller. It then stores the order and hands it to the plug-in's
    /// post-processing.
    /// </summary>
    public class ShopController : Controller
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// This is the single payment plug-in the shop works with. Every checkout step, the
        /// installed check and the selected-method attribute go through it.
        /// </summary>
        private readonly IPaymentMethod _paymentMethod;
        private readonly IOrderService _orderService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IGenericAttributeService _genericAttributeService;

        public ShopController(IWorkContext workContext, IStoreContext storeContext, IPaymentMethod paymentMethod, IOrderService orderService,
            IOrderTotalCalculationService orderTotalCalculationService, IGenericAttributeService genericAttributeService)
        {
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._paymentMethod = paymentMethod;
            this._orderService = orderService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._genericAttributeService = genericAttributeService;
        }

        /// <summary>The seed cart; the demo shop fills it again once an order has emptied it.</summary>
        public static void FillCart(Customer customer)
        {
            // Only the pen sets Quantity, so the notebook takes the cart item's default quantity
            // of 1. The seed lines add up to 40 + 2 × 10 = 60.
            customer.ShoppingCartItems.Add(new ShoppingCartItem { Customer = customer, Product = new Product { Id = 1, Name = "Notebook", Price = 40m } });
            customer.ShoppingCartItems.Add(new ShoppingCartItem { Customer = customer, Product = new Product { Id = 2, Name = "Pen", Price = 10m }, Quantity = 2 });
        }

        /// <summary>
        /// Refills an empty cart first, so checkout always has items, and records this plug-in as
        /// the customer's selected payment method for the current store on every call. ToList hands
        /// back a new list, so clearing the customer's collection later does not empty a cart
        /// already taken.
        /// </summary>
        private IList<ShoppingCartItem> Cart()
        {
            var customer = _workContext.CurrentCustomer;
            if (!customer.ShoppingCartItems.Any())
                FillCart(customer);
            _genericAttributeService.SaveAttribute(customer, SystemCustomerAttributeNames.SelectedPaymentMethod, _paymentMethod.PluginDescriptor.SystemName, _storeContext.CurrentStore.Id);
            return customer.ShoppingCartItems.ToList();
        }

        /// <summary>
        /// Builds the checkout view for both the first visit and every failed post, showing
        /// whatever errors the caller passes. The payment-info route values are set only for an
        /// installed plug-in, so otherwise the view reads null for them.
        /// </summary>
        private ActionResult CheckoutPage(IList<string> errors)
        {
            var cart = Cart();
            ViewBag.Cart = cart;
            ViewBag.Total = _orderTotalCalculationService.GetShoppingCartTotal(cart);
            ViewBag.Errors = errors;
            // The shop offers only installed payment methods.
            if (_paymentMethod.PluginDescriptor.Installed)
            {
                _paymentMethod.GetPaymentInfoRoute(out var action, out var controller, out var routeValues);
                ViewBag.PaymentInfoAction = action;
                ViewBag.PaymentInfoController = controller;
                ViewBag.PaymentInfoRouteValues = routeValues;
            }
            return View("Checkout");
        }

        public ActionResult Checkout()
        {
            return CheckoutPage(new List<string>());
        }

        /// <summary>
        /// Handles the POST of the checkout form in a fixed order: validate, process the payment,
        /// store the order and clear the cart, then post-process. Any failing step re-renders the
        /// checkout with its errors and returns before the cart is cleared.
        /// </summary>
        [HttpPost]
        [ActionName("Checkout")]
        public ActionResult PlaceOrder(FormCollection form)
        {
            // Without an installed plug-in there is no payment form to check, so the page is
            // simply shown again with no errors.
            if (!_paymentMethod.PluginDescriptor.Installed)
                return CheckoutPage(new List<string>());
            // The plug-in's controller is resolved from the engine by the type the plug-in reports
            // and cast to the base payment controller. Form validation and building the payment
            // request live on that controller, not on the payment method.
            var paymentController = (BaseNopPaymentController)EngineContext.Current.Resolve(_paymentMethod.GetControllerType());
            var errors = paymentController.ValidatePaymentForm(form).ToList();
            // Validation errors stop the action before a payment request is built, so nothing is
            // sent for payment.
            if (errors.Any())
                return CheckoutPage(errors);

            var customer = _workContext.CurrentCustomer;
            var cart = Cart();
            Order order;
            try
            {
                var request = paymentController.GetPaymentInfo(form);
                request.StoreId = _storeContext.CurrentStore.Id;
                request.CustomerId = customer.Id;
                // A fresh GUID for each attempt. It is copied into the order, so the order and the
                // processed payment carry the same identifier.
                request.OrderGuid = Guid.NewGuid();
                request.PaymentMethodSystemName = _paymentMethod.PluginDescriptor.SystemName;
                // Value throws when the calculation yields no total. Like any exception in this
                // block, that becomes a single error line on the checkout page.
                request.OrderTotal = _orderTotalCalculationService.GetShoppingCartTotal(cart).Value;
                var result = _paymentMethod.ProcessPayment(request);
                // A declined payment returns before the order exists, so neither an order nor an
                // emptied cart is left behind.
                if (!result.Success)
                    return CheckoutPage(result.Errors);

                // Only a result of Paid moves the order to Processing. Authorized, Pending or any
                // other status leaves it Pending. The capture fields are copied from the
                // processing result as they are.
                order = new Order
                {
                    OrderGuid = request.OrderGuid,
                    CustomerId = customer.Id,
                    CustomerCurrencyCode = _workContext.WorkingCurrency.CurrencyCode,
                    OrderTotal = request.OrderTotal,
                    PaymentMethodSystemName = request.PaymentMethodSystemName,
                    PaymentStatus = result.NewPaymentStatus,
                    OrderStatus = result.NewPaymentStatus == PaymentStatus.Paid ? OrderStatus.Processing : OrderStatus.Pending,
                    CaptureTransactionId = result.CaptureTransactionId,
                    CaptureTransactionResult = result.CaptureTransactionResult,
                    OrderItems = cart.Select(i => new OrderItem { Product = i.Product, Quantity = i.Quantity }).ToList()
                };
                // The cart is cleared only after the insert. The next call to Cart refills it with
                // the seed items.
                _orderService.InsertOrder(order);
                customer.ShoppingCartItems.Clear();
            }
            catch (Exception ex)
            {
                // This catches exceptions from building the request, from the payment call and
                // from the insert alike, and shows each as its message alone.
                return CheckoutPage(new List<string> { ex.Message });
            }

            // A 3-D Secure payment redirects (or answers JSON) and ends the response here.
            _paymentMethod.PostProcessPayment(new PostProcessPaymentRequest { Order = order });
            // Reached only when post-processing returned normally. The completed page looks the
            // order up again by this Id.
            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        public ActionResult Completed(int orderId)
        {
            // An unknown id answers 404 instead of rendering an empty page.
            var order = _orderService.GetOrderById(orderId);
            if (order == null)
                return HttpNotFound();
            return View(order);
        }
    }

    /// <summary>
    /// The shop's admin pages: the plug-in's configuration with the store scope, the shop's checkout setting, the
    /// plug-in list, the log, orders with refund and void.
    /// </summary>
    public class AdminController : Controller
    {
        private readonly IPaymentMethod _paymentMethod;
        private readonly IOrderService _orderService;
        private readonly ISettingService _settingService;
        /// <summary>
        /// Read directly for the log and order lists, without going through the order service.
        /// </summary>
        private readonly Nop.Services.ShopData _shopData;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;

        public AdminController(IPaymentMethod paymentMethod, IOrderService orderService, ISettingService settingService, Nop.Services.ShopData shopData,
            IStoreService storeService, IWorkContext workContext, IGenericAttributeService genericAttributeService)
        {
            this._paymentMethod = paymentMethod;
            this._orderService = orderService;
            this._settingService = settingService;
            this._shopData = shopData;
            this._storeService = storeService;
            this._workContext = workContext;
            this._genericAttributeService = genericAttributeService;
        }

        /// <summary>
        /// Accepts both GET and POST, so a form posted here re-renders the page. The page shows the
        /// plug-in's configuration route, the shop's order settings, every store and the active
        /// store scope.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        public ActionResult Configure()
        {
            _paymentMethod.GetConfigurationRoute(out var action, out var controller, out var routeValues);
            ViewBag.ConfigurationAction = action;
            ViewBag.ConfigurationController = controller;
            ViewBag.ConfigurationRouteValues = routeValues;
            ViewBag.OrderSettings = _settingService.LoadSetting<OrderSettings>();
            ViewBag.Stores = _storeService.GetAllStores();
            ViewBag.StoreScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            return View();
        }

        /// <summary>Chooses the store whose settings the configuration page edits: 0 for all stores.</summary>
        [HttpPost]
        public ActionResult StoreScope(int storeId = 0)
        {
            // The scope is stored as an attribute of the current admin customer, so it holds
            // across requests until changed. The redirect reloads the configuration page with it.
            _genericAttributeService.SaveAttribute(_workContext.CurrentCustomer, SystemCustomerAttributeNames.AdminAreaStoreScopeConfiguration, storeId);
            return RedirectToAction("Configure");
        }

        public ActionResult Plugins()
        {
            return View(_paymentMethod.PluginDescriptor);
        }

        [HttpPost]
        public ActionResult Install()
        {
            // Install and Uninstall call the plug-in directly, then redirect so the plug-in list
            // reads the descriptor again.
            _paymentMethod.Install();
            return RedirectToAction("Plugins");
        }

        [HttpPost]
        public ActionResult Uninstall()
        {
            _paymentMethod.Uninstall();
            return RedirectToAction("Plugins");
        }

        public ActionResult Log()
        {
            // The log list is copied under a lock on the list itself, newest (highest Id) first,
            // and the view renders that copy.
            lock (_shopData.Logs)
                return View(_shopData.Logs.OrderByDescending(l => l.Id).ToList());
        }

        [HttpPost]
        public ActionResult OrderSettings(bool onePageCheckoutEnabled = false)
        {
            // When the form posts no value for the flag, the parameter's default saves false.
            _settingService.SaveSetting(new OrderSettings { OnePageCheckoutEnabled = onePageCheckoutEnabled });
            return RedirectToAction("Configure");
        }

        public ActionResult Orders()
        {
            // Every stored order, read straight from the shop data in the order it is kept there.
            return View(_shopData.Orders.ToList());
        }

        public ActionResult Order(int id)
        {
            var order = _orderService.GetOrderById(id);
            if (order == null)
                return HttpNotFound();
            // Errors from a failed refund or void arrive through TempData across the redirect in
            // Finish. An empty list is used when there are none.
            ViewBag.Errors = TempData["errors"] as IList<string> ?? new List<string>();
            return View(order);
        }

        [HttpPost]
        public ActionResult Refund(int id, decimal amount)
        {
            var order = _orderService.GetOrderById(id);
            // The refund counts as partial whenever the amount is below the order total. For a 60
            // order, 20 is partial and 60 is full. An amount above the total is also sent as a
            // full refund, and judging it is left to the plug-in.
            var result = _paymentMethod.Refund(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = amount < order.OrderTotal });
            return Finish(order, result, result.NewPaymentStatus);
        }

        [HttpPost]
        public ActionResult Void(int id)
        {
            var order = _orderService.GetOrderById(id);
            var result = _paymentMethod.Void(new VoidPaymentRequest { Order = order });
            return Finish(order, result, result.NewPaymentStatus);
        }

        /// <summary>
        /// Sets the new payment status and saves the order only when the plug-in reports success.
        /// On failure the order is left unchanged and the errors go into TempData. Both cases
        /// redirect to the order page, which reads those errors there.
        /// </summary>
        private ActionResult Finish(Order order, PaymentResult result, PaymentStatus newStatus)
        {
            if (result.Success)
            {
                order.PaymentStatus = newStatus;
                _orderService.UpdateOrder(order);
            }
            else
                TempData["errors"] = result.Errors;
            return RedirectToAction("Order", new { id = order.Id });
        }
    }
}
