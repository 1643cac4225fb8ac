// Stand-in for the shop platform (Nop.Services): the host services that the plug-in calls, keeping the
// shop's own data in memory (ShopData), and the host's registrations in the engine's container.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using Autofac;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Plugins;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Services
{
    /// <summary>The shop's own data, kept in memory for the life of the process.</summary>
    public class ShopData : IWorkContext, IStoreContext
    {
        public ShopData()
        {
            Stores.Add(new Store { Id = 1 });
            Currencies.Add(new Currency { Id = 1, CurrencyCode = "USD" });
            Settings[SettingService.Key("CurrencySettings.PrimaryStoreCurrencyId", 0)] = "1";
            CurrentStore = Stores[0];
            WorkingLanguage = new Language { Id = 1, UniqueSeoCode = "en" };
            WorkingCurrency = Currencies[0];
        }

        public List<Store> Stores { get; } = new List<Store>();
        public List<Currency> Currencies { get; } = new List<Currency>();
        public List<Customer> Customers { get; } = new List<Customer>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Log> Logs { get; } = new List<Log>();
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentDictionary<string, string> LocaleResources { get; } = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, string> Attributes { get; } = new ConcurrentDictionary<string, string>();

        public Customer CurrentCustomer { get; set; }
        public Currency WorkingCurrency { get; set; }
        public Language WorkingLanguage { get; set; }
        public Store CurrentStore { get; set; }
    }

    /// <summary>The host's services, registered before any plug-in's.</summary>
    public class HostDependencyRegistrar : IDependencyRegistrar
    {
        public int Order { get { return 0; } }

        public void Register(ContainerBuilder builder, ITypeFinder typeFinder)
        {
            builder.RegisterType<ShopData>().AsSelf().As<IWorkContext>().As<IStoreContext>().SingleInstance();
            builder.Register(c => (HttpContextBase)new HttpContextWrapper(HttpContext.Current)).As<HttpContextBase>().InstancePerLifetimeScope();
            builder.Register(c => new DataSettingsManager().LoadSettings()).As<DataSettings>().InstancePerLifetimeScope();
            builder.RegisterType<WebHelper>().As<IWebHelper>().InstancePerLifetimeScope();
            builder.RegisterType<SettingService>().As<ISettingService>().InstancePerLifetimeScope();
            builder.RegisterType<LocalizationService>().As<ILocalizationService>().InstancePerLifetimeScope();
            builder.RegisterType<GenericAttributeService>().As<IGenericAttributeService>().InstancePerLifetimeScope();
            builder.RegisterType<CustomerService>().As<ICustomerService>().InstancePerLifetimeScope();
            builder.RegisterType<OrderService>().As<IOrderService>().InstancePerLifetimeScope();
            builder.RegisterType<CurrencyService>().As<ICurrencyService>().InstancePerLifetimeScope();
            builder.RegisterType<StoreService>().As<IStoreService>().InstancePerLifetimeScope();
            builder.RegisterType<Logger>().As<ILogger>().InstancePerLifetimeScope();
            builder.RegisterType<TaxService>().As<ITaxService>().InstancePerLifetimeScope();
            builder.RegisterType<PaymentService>().As<IPaymentService>().InstancePerLifetimeScope();
            builder.RegisterType<OrderProcessingService>().As<IOrderProcessingService>().InstancePerLifetimeScope();
            builder.RegisterType<OrderTotalCalculationService>().As<IOrderTotalCalculationService>().InstancePerLifetimeScope();
            builder.RegisterType<PlainServices>().AsImplementedInterfaces().InstancePerLifetimeScope();

            foreach (var type in typeFinder.FindClassesOfType<System.Web.Mvc.IController>())
                builder.RegisterType(type).InstancePerLifetimeScope();

            foreach (var type in typeFinder.FindClassesOfType<ISettings>())
            {
                var settingsType = type;
                var registration = Autofac.Builder.RegistrationBuilder
                    .ForDelegate(settingsType, (c, p) => c.Resolve<ISettingService>().LoadSetting(settingsType, c.Resolve<IStoreContext>().CurrentStore.Id))
                    .As(settingsType).InstancePerLifetimeScope();
                builder.RegisterCallback(cr => cr.Register(Autofac.Builder.RegistrationBuilder.CreateRegistration(registration)));
            }

            foreach (var descriptor in PluginManager.ReadDescriptors())
            {
                var pluginDescriptor = descriptor;
                builder.RegisterType(descriptor.PluginType).AsSelf().AsImplementedInterfaces()
                    .OnActivated(e => ((IPlugin)e.Instance).PluginDescriptor = pluginDescriptor)
                    .InstancePerLifetimeScope();
            }
        }
    }

    /// <summary>The one plain implementation of the services that the plug-in only receives.</summary>
    public class PlainServices : ICacheManager, ILanguageService, Catalog.IProductService, Catalog.IPriceCalculationService,
        Catalog.IPriceFormatter, Catalog.IProductAttributeParser, Catalog.IProductAttributeFormatter, IGiftCardService,
        IShoppingCartService, ICheckoutAttributeFormatter, ICheckoutAttributeParser, Shipping.IShippingService,
        Shipping.IShipmentService, Discounts.IDiscountService, Security.IEncryptionService, Messages.IWorkflowMessageService,
        Vendors.IVendorService, ICustomerActivityService, Affiliates.IAffiliateService, Events.IEventPublisher, IPdfService
    {
    }

    public class WebHelper : IWebHelper
    {
        /// <summary>
        /// The useSsl argument is ignored here: scheme and host come from the current request,
        /// unlike the shop's web helper, which picks http or https from that argument and the
        /// store's SSL setting.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = HttpContext.Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        T LoadSetting<T>(int storeId = 0) where T : ISettings, new();
        ISettings LoadSetting(Type type, int storeId = 0);
        void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new();
        void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void ClearCache();
    }

    /// <summary>Settings by "Class.Property" per store; a store's own value wins over the shared one (store 0).</summary>
    public class SettingService : ISettingService
    {
        private readonly ShopData _data;

        public SettingService(ShopData data)
        {
            this._data = data;
        }

        internal static string Key(string name, int storeId)
        {
            return name.ToLowerInvariant() + "|" + storeId;
        }

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector, int storeId)
        {
            return Key(typeof(T).Name + "." + ((MemberExpression)keySelector.Body).Member.Name, storeId);
        }

        public T LoadSetting<T>(int storeId = 0) where T : ISettings, new()
        {
            return (T)LoadSetting(typeof(T), storeId);
        }

        public ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var name = type.Name + "." + property.Name;
                if (!_data.Settings.TryGetValue(Key(name, storeId), out var value) && !_data.Settings.TryGetValue(Key(name, 0), out value))
                    continue;
                property.SetValue(settings, value == null ? null : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }
            return (ISettings)settings;
        }

        public void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                _data.Settings[Key(typeof(T).Name + "." + property.Name, storeId)] = ToText(property.GetValue(settings));
        }

        public void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            _data.Settings[Key(keySelector, storeId)] = ToText(keySelector.Compile()(settings));
        }

        public bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return _data.Settings.ContainsKey(Key(keySelector, storeId));
        }

        public void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            _data.Settings.TryRemove(Key(keySelector, storeId), out _);
        }

        public void ClearCache()
        {
            // Settings are read from the store on every load; nothing is cached.
        }

        private static string ToText(object value)
        {
            return value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        string GetResource(string resourceKey);
        void AddOrUpdateResource(string resourceName, string resourceValue);
        void DeleteResource(string resourceName);
    }

    public interface ILanguageService { }

    public class LocalizationService : ILocalizationService
    {
        private readonly ShopData _data;

        public LocalizationService(ShopData data)
        {
            this._data = data;
        }

        /// <summary>The resource's text, or the key itself when there is none.</summary>
        public string GetResource(string resourceKey)
        {
            // Resources are looked up by key alone, with no working language, unlike the shop's
            // localization service, which keeps a separate text per language and looks up the
            // working language's one.
            return _data.LocaleResources.TryGetValue(resourceKey.Trim(), out var value) ? value : resourceKey;
        }

        public void AddOrUpdateResource(string resourceName, string resourceValue)
        {
            _data.LocaleResources[resourceName.Trim()] = resourceValue;
        }

        public void DeleteResource(string resourceName)
        {
            _data.LocaleResources.TryRemove(resourceName.Trim(), out _);
        }
    }

    public static class LocalizationExtensions
    {
        public static void AddOrUpdatePluginLocaleResource(this BasePlugin plugin, string resourceName, string resourceValue)
        {
            // This stub writes one language-free resource, unlike the shop's extension, which adds
            // or updates the resource for each installed language.
            EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateResource(resourceName, resourceValue);
        }

        public static void DeletePluginLocaleResource(this BasePlugin plugin, string resourceName)
        {
            EngineContext.Current.Resolve<ILocalizationService>().DeleteResource(resourceName);
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        string GetAttribute(BaseEntity entity, string key, int storeId = 0);
        void SaveAttribute<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IPdfService { }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly ShopData _data;

        public GenericAttributeService(ShopData data)
        {
            this._data = data;
        }

        private static string Key(BaseEntity entity, string key, int storeId)
        {
            return string.Join("|", entity.GetType().Name, entity.Id, key.ToLowerInvariant(), storeId);
        }

        public string GetAttribute(BaseEntity entity, string key, int storeId = 0)
        {
            return _data.Attributes.TryGetValue(Key(entity, key, storeId), out var value) ? value : null;
        }

        public void SaveAttribute<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            // Every value is stored, including null or empty text, unlike the shop's attribute
            // service, which deletes the attribute when the converted value is empty.
            _data.Attributes[Key(entity, key, storeId)] = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
        }
    }

    public static class GenericAttributeExtensions
    {
        public static TPropType GetAttribute<TPropType>(this BaseEntity entity, string key, int storeId = 0)
        {
            return GetAttribute<TPropType>(entity, key, EngineContext.Current.Resolve<IGenericAttributeService>(), storeId);
        }

        public static TPropType GetAttribute<TPropType>(this BaseEntity entity, string key, IGenericAttributeService genericAttributeService, int storeId = 0)
        {
            var value = genericAttributeService.GetAttribute(entity, key, storeId);
            if (string.IsNullOrEmpty(value))
                return default(TPropType);
            return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(value);
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Customer GetCustomerById(int customerId);
    }

    public interface ICustomerActivityService { }

    public class CustomerService : ICustomerService
    {
        private readonly ShopData _data;

        public CustomerService(ShopData data)
        {
            this._data = data;
        }

        public Customer GetCustomerById(int customerId)
        {
            return _data.Customers.FirstOrDefault(c => c.Id == customerId);
        }
    }

    public static class CustomerExtensions
    {
        public static string GetFullName(this Customer customer)
        {
            var firstName = customer.GetAttribute<string>(SystemCustomerAttributeNames.FirstName);
            var lastName = customer.GetAttribute<string>(SystemCustomerAttributeNames.LastName);
            return string.Join(" ", new[] { firstName, lastName }.Where(n => !string.IsNullOrWhiteSpace(n)));
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Currency GetCurrencyById(int currencyId);
        decimal ConvertFromPrimaryStoreCurrency(decimal amount, Currency targetCurrencyCode);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly ShopData _data;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(ShopData data, CurrencySettings currencySettings)
        {
            this._data = data;
            this._currencySettings = currencySettings;
        }

        public Currency GetCurrencyById(int currencyId)
        {
            return _data.Currencies.FirstOrDefault(c => c.Id == currencyId);
        }

        public decimal ConvertFromPrimaryStoreCurrency(decimal amount, Currency targetCurrencyCode)
        {
            var primary = GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId);
            return amount * targetCurrencyCode.Rate / primary.Rate;
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        IList<Store> GetAllStores();
    }

    public class StoreService : IStoreService
    {
        private readonly ShopData _data;

        public StoreService(ShopData data)
        {
            this._data = data;
        }

        public IList<Store> GetAllStores()
        {
            return _data.Stores.ToList();
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Log InsertLog(LogLevel logLevel, string shortMessage, string fullMessage);
    }

    public class Logger : ILogger
    {
        private readonly ShopData _data;

        public Logger(ShopData data)
        {
            this._data = data;
        }

        public Log InsertLog(LogLevel logLevel, string shortMessage, string fullMessage)
        {
            // Only the level and the two messages are set here, unlike the shop's logger, which
            // also records the customer, IP address, page URL and creation time. The Id is the
            // list count plus one, taken under the lock.
            var log = new Log { LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage };
            lock (_data.Logs)
            {
                log.Id = _data.Logs.Count + 1;
                _data.Logs.Add(log);
            }
            return log;
        }
    }

    public static class LoggingExtensions
    {
        public static void Information(this ILogger logger, string message)
        {
            logger.InsertLog(LogLevel.Information, message, "");
        }

        public static void Error(this ILogger logger, string message)
        {
            logger.InsertLog(LogLevel.Error, message, "");
        }

        public static void Fatal(this ILogger logger, string message, Exception exception = null)
        {
            logger.InsertLog(LogLevel.Fatal, message, exception?.ToString() ?? "");
        }
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        decimal GetPaymentMethodAdditionalFee(decimal price, bool includingTax, Customer customer);
    }

    /// <summary>The stand-in shop charges no tax.</summary>
    public class TaxService : ITaxService
    {
        /// <summary>
        /// This stub returns the price unchanged and ignores the includingTax flag and the
        /// customer, unlike the shop's tax service, which applies the tax settings and the
        /// customer's tax rules to the fee.
        /// </summary>
        public decimal GetPaymentMethodAdditionalFee(decimal price, bool includingTax, Customer customer)
        {
            return price;
        }
    }
}

namespace Nop.Services.Security { public interface IEncryptionService { } }
namespace Nop.Services.Catalog
{
    public interface IProductService { }
    public interface IPriceCalculationService { }
    public interface IPriceFormatter { }
    public interface IProductAttributeParser { }
    public interface IProductAttributeFormatter { }
}
namespace Nop.Services.Shipping
{
    public interface IShippingService { }
    public interface IShipmentService { }
}
namespace Nop.Services.Discounts { public interface IDiscountService { } }
namespace Nop.Services.Messages { public interface IWorkflowMessageService { } }
namespace Nop.Services.Vendors { public interface IVendorService { } }
namespace Nop.Services.Affiliates { public interface IAffiliateService { } }
namespace Nop.Services.Events { public interface IEventPublisher { } }
namespace Nop.Services.Authentication { public interface IAuthenticationService { } }
namespace Nop.Services.Authentication.External { public interface IExternalAuthorizer { } }
