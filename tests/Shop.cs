using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Autofac;
using Npgsql;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sylebex.Plugin.Payment.Tests
{
    /// <summary>
    /// Starts the shop's engine once, as the shop does, and gives each test a request with a session, as the
    /// web server does.
    /// </summary>
    public static class Shop
    {
        private static bool _installed;

        static Shop()
        {
            // Mono's System.Web needs the application path outside a web server.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            EngineContext.Initialize(false);
        }

        public static ShopData Data
        {
            get { return EngineContext.Current.Container.Resolve<ShopData>(); }
        }

        public static T Resolve<T>()
        {
            return EngineContext.Current.Resolve<T>();
        }

        /// <summary>Starts a request with a new session and its lifetime scope; disposing ends the scope.</summary>
        public static IDisposable Request()
        {
            var context = new HttpContext(new HttpRequest("", "http://localhost/checkout", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString(),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return EngineContext.Current.BeginRequestScope();
        }

        public static void SaveSettings(SylebexSettings settings)
        {
            EngineContext.Current.Container.Resolve<ISettingService>().SaveSetting(settings);
        }

        /// <summary>A customer with a billing address and a cart of one item a price, made the current customer.</summary>
        public static Customer NewCustomer(string firstName, params decimal[] prices)
        {
            var customer = new Customer { Id = Data.Customers.Count + 1, Email = "ada@example.com" };
            customer.BillingAddress = new Address { FirstName = firstName, LastName = "Lovelace", PhoneNumber = "5550100", Email = customer.Email };
            customer.Addresses.Add(customer.BillingAddress);
            foreach (var price in prices)
                customer.ShoppingCartItems.Add(new ShoppingCartItem { Customer = customer, Product = new Product { Name = "Item", Price = price } });
            Data.Customers.Add(customer);
            Data.CurrentCustomer = customer;
            return customer;
        }

        /// <summary>Installs the plug-in afresh once per run (within a request).</summary>
        public static void EnsureInstalled()
        {
            if (_installed)
                return;
            var plugin = Resolve<SylebexProcessor>();
            plugin.Uninstall();
            plugin.Install();
            _installed = true;
        }

        public static bool TableExists(string table)
        {
            using (var connection = new NpgsqlConnection(new DataSettingsManager().LoadSettings().DataConnectionString))
            using (var command = new NpgsqlCommand("SELECT count(*) FROM information_schema.tables WHERE table_name = @name", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("name", table);
                return (long)command.ExecuteScalar() > 0;
            }
        }
    }
}
