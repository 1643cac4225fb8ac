using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Mvc;
using System.Web.Routing;
using Sylebex.Gateway;
using Sylebex.Plugin.Payment.Controllers;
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
            // Outside a web server, Mono reads the web request prefixes only while no request is current.
            WebRequest.Create("http://localhost/");
            EngineContext.Initialize();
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
            var context = new HttpContext(new WorkerRequest());
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString(),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return EngineContext.Current.BeginRequestScope();
        }

        private static readonly Random Ports = new Random();

        /// <summary>
        /// A loopback port that nothing listens on now, with the count - 1 ports after it free too. It lies below the
        /// kernel's ephemeral ports, so that no outgoing connection holds it before its server binds it.
        /// </summary>
        public static int FreePort(int count = 1)
        {
            int port;
            do
            {
                lock (Ports)
                    port = Ports.Next(20000, 32000);
            }
            while (!Enumerable.Range(port, count).All(Free));
            return port;
        }

        private static bool Free(int port)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>The gateway replacement, started once on a free loopback port.</summary>
        public static readonly Lazy<GatewayServer> Gateway = new Lazy<GatewayServer>(() =>
        {
            var server = new GatewayServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.json"));
            server.Start(FreePort());
            return server;
        });

        /// <summary>Settings pointing at the gateway replacement with its demo merchant.</summary>
        public static SylebexSettings GatewaySettings(bool enableInstallment = true)
        {
            var settings = new SylebexSettings { ApiEndpoint = Gateway.Value.Url, ApiUsername = "demo-merchant", ApiPassword = "demo-secret", EnableInstallment = enableInstallment };
            SaveSettings(settings);
            return settings;
        }

        /// <summary>The plug-in's controller as the container builds it, given the request's form.</summary>
        public static SylebexController Controller(NameValueCollection form = null)
        {
            var controller = Resolve<SylebexController>();
            var context = new FormContext(HttpContext.Current, form ?? new NameValueCollection());
            controller.ControllerContext = new ControllerContext(context, new RouteData(), controller);
            return controller;
        }

        /// <summary>A request from 127.0.0.1 for /checkout of the application in the test folder.</summary>
        private class WorkerRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            public WorkerRequest() : base("/", AppDomain.CurrentDomain.BaseDirectory, "checkout", "", new StringWriter())
            {
            }

            public override string MapPath(string virtualPath)
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (virtualPath ?? "").TrimStart('~', '/'));
            }
        }

        private class FormContext : HttpContextWrapper
        {
            private readonly HttpRequestBase _request;

            public FormContext(HttpContext context, NameValueCollection form) : base(context)
            {
                _request = new FormRequest(context.Request, form);
            }

            public override HttpRequestBase Request
            {
                get { return _request; }
            }
        }

        private class FormRequest : HttpRequestWrapper
        {
            private readonly NameValueCollection _form;

            public FormRequest(HttpRequest request, NameValueCollection form) : base(request)
            {
                _form = form;
            }

            public override NameValueCollection Form
            {
                get { return _form; }
            }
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
