// Stand-in for the shop platform (Nop.Core): the entities, settings and contracts that the plug-in uses,
// written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IWorkContext
    {
        Customer CurrentCustomer { get; }
        Currency WorkingCurrency { get; }
        Language WorkingLanguage { get; }
    }

    public interface IStoreContext
    {
        Store CurrentStore { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }
}

namespace Nop.Core.Caching
{
    public interface ICacheManager { }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties are kept by the setting service.</summary>
    public interface ISettings { }
}

namespace Nop.Core.Data
{
    public interface IRepository<T> where T : BaseEntity
    {
        T GetById(object id);
        void Insert(T entity);
        void Update(T entity);
        IQueryable<T> Table { get; }
    }
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>
    /// This store holds only an Id, while nopCommerce's store entity also has a name, a URL and
    /// further fields.
    /// </summary>
    public class Store : BaseEntity { }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string UniqueSeoCode { get; set; }
    }

    public class LocalizationSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40, Fatal = 50 }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public class CatalogSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public Address BillingAddress { get; set; }
        public ICollection<Address> Addresses { get; set; } = new List<Address>();
        public ICollection<ShoppingCartItem> ShoppingCartItems { get; set; } = new List<ShoppingCartItem>();
    }

    public static class SystemCustomerAttributeNames
    {
        public const string FirstName = "FirstName";
        public const string LastName = "LastName";
        public const string SelectedPaymentMethod = "SelectedPaymentMethod";
        public const string AdminAreaStoreScopeConfiguration = "AdminAreaStoreScopeConfiguration";
    }

    public class RewardPointsSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        public string DisplayLocale { get; set; }
        /// <summary>
        /// Here the rate starts at 1. nopCommerce's currency entity sets no default, so a new one
        /// there has a rate of 0.
        /// </summary>
        public decimal Rate { get; set; } = 1;
    }

    public class CurrencySettings : Configuration.ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity { }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

    public class PaymentSettings : Configuration.ISettings { }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }

    public class ShoppingCartItem : BaseEntity
    {
        public Customer Customer { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public Catalog.Product Product { get; set; }
        /// <summary>
        /// Here the quantity starts at 1, and the seed cart relies on that for the notebook.
        /// nopCommerce's cart item sets no default, so there it starts at 0.
        /// </summary>
        public int Quantity { get; set; } = 1;
    }

    public class OrderItem : BaseEntity
    {
        public Catalog.Product Product { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int CustomerId { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public ICollection<OrderItem> OrderItems { get; set; } = new List<OrderItem>();
        public ICollection<OrderNote> OrderNotes { get; set; } = new List<OrderNote>();
    }

    public class OrderSettings : Configuration.ISettings
    {
        public bool OnePageCheckoutEnabled { get; set; }
    }

    public class ShoppingCartSettings : Configuration.ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}
