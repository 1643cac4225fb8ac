// The shop's part of the example: starts the stand-in's engine, MVC over its container, the routes, the
// seed data in memory (two stores, the shop's own texts, a customer and a cart) and the plug-in's install.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Autofac;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Web.Framework.Mvc.Routes;

namespace Sylebex.Example
{
    /// <summary>
    /// Sets the process up once at start, and wraps every request in the engine's request scope so
    /// that per-request services resolve from it.
    /// </summary>
    public class ShopApplication : HttpApplication
    {
        protected void Application_Start()
        {
            var engine = EngineContext.Initialize();
            // The engine is initialized before MVC's resolver is replaced, because every
            // controller and service lookup after this goes through EngineContext.Current.
            DependencyResolver.SetResolver(new EngineDependencyResolver());

            var routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Route providers found by scanning types are created through their parameterless
            // constructors and register first, highest Priority first. Routes match in the order
            // they were added, so those routes win over the shop's. The catch-all Default route is
            // mapped last for the same reason.
            foreach (var provider in new AppDomainTypeFinder().FindClassesOfType<IRouteProvider>()
                .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
                provider.RegisterRoutes(routes);
            routes.MapRoute("Checkout", "checkout", new { controller = "Shop", action = "Checkout" });
            routes.MapRoute("CheckoutCompleted", "checkout/completed/{orderId}", new { controller = "Shop", action = "Completed" });
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Shop", action = "Checkout", id = UrlParameter.Optional });

            // The seed data is written into the ShopData that the root container gives out. The
            // text and attribute services used here are built directly over that object rather
            // than resolved.
            var data = engine.Container.Resolve<ShopData>();
            data.Stores.Add(new Store { Id = 2 });
            var localization = new LocalizationService(data);
            localization.AddOrUpdateResource("Payment.CardholderName", "Cardholder name");
            localization.AddOrUpdateResource("Payment.CardNumber", "Card number");
            localization.AddOrUpdateResource("Payment.ExpirationDate", "Expiration date");
            localization.AddOrUpdateResource("Payment.CardCode", "Card code");
            localization.AddOrUpdateResource("Payment.CardholderName.Required", "Enter the cardholder's name.");
            localization.AddOrUpdateResource("Payment.CardNumber.Wrong", "The card number is not valid.");
            localization.AddOrUpdateResource("Payment.CardCode.Wrong", "The card code is not valid.");
            localization.AddOrUpdateResource("Payment.ExpireMonth.Required", "Choose the expiry month.");
            localization.AddOrUpdateResource("Payment.ExpireYear.Required", "Choose the expiry year.");
            localization.AddOrUpdateResource("Admin.Plugins.Saved", "The settings are saved.");
            var customer = new Customer { Id = 1, Email = "ada@example.com" };
            customer.BillingAddress = new Address { Id = 1, FirstName = "Ada", LastName = "Lovelace", Email = customer.Email, PhoneNumber = "5550100" };
            // The billing address is also added to the customer's address list. The cart gets the
            // same seed items the checkout refills after an order.
            customer.Addresses.Add(customer.BillingAddress);
            data.Customers.Add(customer);
            data.CurrentCustomer = customer;
            var attributes = new GenericAttributeService(data);
            attributes.SaveAttribute(customer, SystemCustomerAttributeNames.FirstName, "Ada");
            attributes.SaveAttribute(customer, SystemCustomerAttributeNames.LastName, "Lovelace");
            ShopController.FillCart(customer);

            // The plug-in is resolved in a lifetime scope of its own, because start-up runs
            // outside any request scope. It is installed only when its descriptor reports that it
            // is not yet installed.
            using (var scope = engine.Container.BeginLifetimeScope())
            {
                var plugin = scope.Resolve<IPaymentMethod>();
                if (!plugin.PluginDescriptor.Installed)
                    plugin.Install();
            }
        }

        protected void Application_BeginRequest()
        {
            // The scope begun here is the one EngineDependencyResolver resolves from, and
            // Application_EndRequest ends it.
            EngineContext.Current.BeginRequestScope();
        }

        protected void Application_EndRequest()
        {
            EngineContext.Current.EndRequestScope();
        }
    }

    /// <summary>MVC's dependency resolver over the engine: services come from the request's lifetime scope.</summary>
    public class EngineDependencyResolver : IDependencyResolver
    {
        public object GetService(Type serviceType)
        {
            // Returns null for a type the container does not know, which lets MVC fall back to its
            // own defaults.
            return EngineContext.Current.Scope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Asks the container for an IEnumerable of the type. Autofac answers that with every
            // registration of it, or with an empty sequence when there is none.
            return (IEnumerable<object>)EngineContext.Current.Scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
        }
    }
}
