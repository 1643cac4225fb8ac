/*
 * Helpers that write payment details into a ProcessPaymentRequest's CustomValues dictionary, save
 * settings per store, and register a plugin database context with Autofac. Each CustomValues key
 * is the text that T returns for a localization resource, not the resource name itself. The
 * setters share AddOrUpdate, which overwrites an existing entry, and DeleteCustomValue, which
 * removes one. Most string setters remove their key on blank input instead of storing an empty
 * value.
 */
using System;
using System.Collections.Generic;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using System.Linq.Expressions;
using Nop.Core.Configuration;
using Autofac;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Data;
using Nop.Data;

namespace Sylebex.Plugin.Payment.Extensions
{
    public static class SylebexExtention
    {
        /// <summary>
        /// T resolves this on first use and then keeps it, so every later call of these static
        /// methods uses the same instance.
        /// </summary>
        private static ILocalizationService _localizationService;

        private static string T(string resource)
        {
            if (_localizationService == null)
                _localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            return _localizationService.GetResource(resource);
        }

        public static void SetGrandTotal(this ProcessPaymentRequest request, decimal total)
        {
            AddOrUpdate(request.CustomValues, T("Sylebex.Payment.GrandTotal"), total);
        }

        public static void SetTotal(this ProcessPaymentRequest request, decimal total)
        {
            AddOrUpdate(request.CustomValues, T("Sylebex.Payment.Total"), total);
        }

        /// <summary>
        /// Zero, one and negative counts are all stored as 1, so the entry always holds a positive
        /// count; for example 0 becomes 1 and 6 stays 6.
        /// </summary>
        public static void SetInstallment(this ProcessPaymentRequest request, int count)
        {
            var key = T("Sylebex.Payment.Installment");
            if (count > 1)
                AddOrUpdate(request.CustomValues, key, count);
            else
            {
                AddOrUpdate(request.CustomValues, key, 1);
            }
        }

        public static void SetUse3D(this ProcessPaymentRequest request, bool value)
        {
            var key = T("Sylebex.Payment.PayWith3D.Label");
            if (value)
                AddOrUpdate(request.CustomValues, key, T("Sylebex.Payment.PayWith3D.YesValue"));
            else
            {
                var noValue = T("Sylebex.Payment.PayWith3D.NoValue");
                // When false, the localized no text is stored, unless that resource is blank, in
                // which case the key is removed.
                if (string.IsNullOrWhiteSpace(noValue))
                    request.DeleteCustomValue(key);
                else
                    AddOrUpdate(request.CustomValues, key, noValue);
            }
        }

        /// <summary>
        /// A blank or whitespace-only value removes the key, so a later call can clear a value set
        /// earlier.
        /// </summary>
        public static void SetBank(this ProcessPaymentRequest request, string value)
        {
            var key = T("Sylebex.Payment.Bank");
            if (!string.IsNullOrWhiteSpace(value))
                AddOrUpdate(request.CustomValues, key, value);
            else
                request.DeleteCustomValue(key);
        }

        public static void SetCardIssuer(this ProcessPaymentRequest request, string value)
        {
            var key = T("Sylebex.Payment.CardIssuer");
            if (!string.IsNullOrWhiteSpace(value))
                AddOrUpdate(request.CustomValues, key, value);
            else
                request.DeleteCustomValue(key);
        }

        public static void SetGateWay(this ProcessPaymentRequest request, string value)
        {
            var key = T("Sylebex.Payment.GateWay");
            if (!string.IsNullOrWhiteSpace(value))
                AddOrUpdate(request.CustomValues, key, value);
            else
                request.DeleteCustomValue(key);
        }

        public static void SetCommission(this ProcessPaymentRequest request, decimal value)
        {
            AddOrUpdate(request.CustomValues, T("Sylebex.Payment.Commission"), value);
        }

        /// <summary>
        /// Unlike the string setters above, a null or blank currency is stored as it is and does
        /// not remove the key.
        /// </summary>
        public static void SetCurrency(this ProcessPaymentRequest request, string value)
        {
            AddOrUpdate(request.CustomValues, T("Sylebex.Payment.Currency"), value);
        }

        /// <summary>
        /// Adds or overwrites, so calling a setter twice keeps only the last value and never throws
        /// on a duplicate key.
        /// </summary>
        private static void AddOrUpdate(Dictionary<string, object> dic, string key, object value)
        {
            if (dic.ContainsKey(key))
                dic[key] = value;
            else
                dic.Add(key, value);
        }

        /// <summary>
        /// Removing a key that is absent does nothing.
        /// </summary>
        private static void DeleteCustomValue(this ProcessPaymentRequest request, string key)
        {
            if (request.CustomValues.ContainsKey(key))
                request.CustomValues.Remove(key);
        }

        /// <summary>
        /// Returns defaultValue when the key is absent; a value that is present comes back as an
        /// untyped object.
        /// </summary>
        private static object ExtractValue(Dictionary<string, object> dic, string key, object defaultValue)
        {
            return dic.ContainsKey(key) ? dic[key] : defaultValue;
        }

        /// <summary>
        /// Save setting overridable per store
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <typeparam name="TPropType">Property type</typeparam>
        /// <param name="settingService">Setting service</param>
        /// <param name="settings">Settings</param>
        /// <param name="keySelector">Key selector</param>
        /// <param name="overrideForStore">Override setting for store</param>
        /// <param name="storeId">Store ID</param>
        /// <param name="clearCache">Clear cache</param>
        public static void SaveSettingOverridablePerStore<T, TPropType>(this ISettingService settingService, T settings,
            Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true)
            where T : ISettings, new()
        {
            // Saves when the store override is on or the call targets storeId 0. Otherwise a
            // positive storeId deletes that store's own value, and a negative storeId does
            // nothing. For example, override false with storeId 3 deletes the store 3 entry.
            if (overrideForStore || storeId == 0)
                settingService.SaveSetting(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
                settingService.DeleteSetting(settings, keySelector, storeId);
        }

        /// <summary>
        /// Register data context
        /// </summary>
        /// <typeparam name="T">Context</typeparam>
        /// <param name="dependencyRegistrar"></param>
        /// <param name="builder">Container builder</param>
        /// <param name="contextName">Context name</param>
        public static void RegisterPluginDataContext<T>(this IDependencyRegistrar dependencyRegistrar, ContainerBuilder builder, string contextName) where T : IDbContext
        {
            //data context
            var dataSettingsManager = new DataSettingsManager();
            var dataProviderSettings = dataSettingsManager.LoadSettings();

            // With valid settings, the connection string read here is captured in the factories.
            // Otherwise each resolve reads it from the registered DataSettings.
            if (dataProviderSettings != null && dataProviderSettings.IsValid())
            {
                // These are two separate registrations, one named contextName and one for T, so
                // resolving both in one lifetime scope gives two distinct instances.
                // Activator.CreateInstance requires T to have a constructor that takes the
                // connection string.
                builder.Register<IDbContext>(c => (IDbContext)Activator.CreateInstance(typeof(T), dataProviderSettings.DataConnectionString)).Named<IDbContext>(contextName).InstancePerLifetimeScope();
                builder.Register<T>(c => (T)Activator.CreateInstance(typeof(T), dataProviderSettings.DataConnectionString)).InstancePerLifetimeScope();
            }
            else
            {
                builder.Register<T>(c => (T)Activator.CreateInstance(typeof(T), c.Resolve<DataSettings>().DataConnectionString)).Named<IDbContext>(contextName).InstancePerLifetimeScope();
                builder.Register<T>(c => (T)Activator.CreateInstance(typeof(T), c.Resolve<DataSettings>().DataConnectionString)).InstancePerLifetimeScope();
            }
        }
    }
}
