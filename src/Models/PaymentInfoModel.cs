/*
 * Carries the card-entry form shown at checkout: cardholder name, card number, expiry month and
 * year picked from select lists, security code, installment count, commission and the 3-D choice.
 * It also holds the plugin settings and the order currency so the view can format amounts.
 * CurrencySymbol works out the symbol to show from the currency's locale or code.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Nop.Core.Domain.Directory;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc;

namespace Sylebex.Plugin.Payment.Models
{
    public class PaymentInfoModel : BaseNopModel
    {
        /// <summary>
        /// The lists start empty, not null, so a view can loop over them even before any options
        /// are added.
        /// </summary>
        public PaymentInfoModel()
        {
            ExpireMonths = new List<SelectListItem>();
            ExpireYears = new List<SelectListItem>();
        }

        public decimal Total { get; set; }

        /// <summary>
        /// AllowHtml on this and the other card fields skips MVC request validation for the posted
        /// text.
        /// </summary>
        [AllowHtml]
        [NopResourceDisplayName("Payment.CardholderName")]
        public string CardholderName { get; set; }

        [AllowHtml]
        [NopResourceDisplayName("Payment.CardNumber")]
        public string CardNumber { get; set; }
        public IList<SelectListItem> ExpireMonths { get; set; }

        [AllowHtml]
        [NopResourceDisplayName("Payment.ExpirationDate")]
        public string ExpireMonth { get; set; }

        [AllowHtml]
        [NopResourceDisplayName("Payment.ExpirationDate")]
        public string ExpireYear { get; set; }
        public IList<SelectListItem> ExpireYears { get; set; }

        [AllowHtml]
        [NopResourceDisplayName("Payment.CardCode")]
        public string CardCode { get; set; }

        [NopResourceDisplayName("Sylebex.Payment.Installment")]
        public int Installment { get; set; }

        public decimal Commission { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Use3D")]
        public bool Use3D { get; set; }

        public SylebexSettings Settings { get; set; }

        public Currency Currency { get; set; }

        /// <summary>
        /// Throws when Currency is null. A set DisplayLocale wins: "en-US" gives "$". With no
        /// locale, the EUR code gives "€", and any other code is returned as it stands, for example
        /// "GBP". A locale name that .NET does not recognize makes CultureInfo throw.
        /// </summary>
        public string CurrencySymbol
        {
            get
            {
                if (!string.IsNullOrEmpty(Currency.DisplayLocale))
                {
                    var culture = new System.Globalization.CultureInfo(Currency.DisplayLocale);
                    return culture.NumberFormat.CurrencySymbol;
                }

                var overrideCultures = new[] {
                    new[] {"EUR", "€" },
                };
                foreach (var oc in overrideCultures)
                    if (oc[0] == Currency.CurrencyCode) return oc[1];

                return Currency.CurrencyCode;
            }
        }

        public string Bank { get; set; }
        public string Gateway { get; set; }
    }
}
