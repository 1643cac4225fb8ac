// Stand-in for the shop platform (Nop.Web.Framework): the controller base, attributes, models, routes and
// validators that the plug-in uses, written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using FluentValidation;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Marks the shop's admin actions. The shop's admin sign-in is not rebuilt here: this plain stand-in lets
    /// every request through.
    /// </summary>
    public class AdminAuthorizeAttribute : FilterAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
        }
    }

    /// <summary>Gives the locale resource's text as the display name.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName
        {
            get { return EngineContext.Current.Resolve<ILocalizationService>().GetResource(ResourceKey); }
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseNopPaymentController : Controller
    {
        public abstract IList<string> ValidatePaymentForm(FormCollection form);
        public abstract ProcessPaymentRequest GetPaymentInfo(FormCollection form);
    }

    public static class ControllerExtensions
    {
        /// <summary>The store whose settings the admin edits: 0 (all stores) when the shop has one store.</summary>
        public static int GetActiveStoreScopeConfiguration(this Controller controller, IStoreService storeService, IWorkContext workContext)
        {
            if (storeService.GetAllStores().Count < 2)
                return 0;
            var storeId = workContext.CurrentCustomer.GetAttribute<int>(SystemCustomerAttributeNames.AdminAreaStoreScopeConfiguration);
            return storeService.GetAllStores().Any(s => s.Id == storeId) ? storeId : 0;
        }
    }
}

namespace Nop.Web.Framework.UI
{
    public enum NotifyType { Success, Error }
}

namespace Nop.Web.Framework.Mvc
{
    public class BaseNopModel { }
}

namespace Nop.Web.Framework.Mvc.Routes
{
    public interface IRouteProvider
    {
        void RegisterRoutes(RouteCollection routes);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Validators
{
    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, string> IsCreditCard<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.CreditCard();
        }
    }
}
