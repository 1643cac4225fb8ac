/*
 * Holds the payment plugin's admin settings form: API credentials and endpoint, installment and
 * 3-D Secure switches, fee handling, cash-payment wording, debugging and extra CSS. Every setting
 * except ServerIP has a matching _OverrideForStore flag, and ActiveStoreScopeConfiguration records
 * which store scope the form is editing. Each label comes from a localization resource key through
 * NopResourceDisplayName rather than from literal text.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using Nop.Core;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc;

namespace Sylebex.Plugin.Payment.Models
{
    public class ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Store scope that the form is editing; the _OverrideForStore flags only have meaning when
        /// read alongside this value.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// Required makes model validation fail when the field is missing or empty; only the three
        /// API fields carry it, so every other setting may be left blank or unchecked.
        /// </summary>
        [NopResourceDisplayName("Sylebex.Field.Username")]
        [Required]
        public string ApiUsername { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag sits next to the setting it belongs to, so adding a setting
        /// means adding its flag with the same name plus the suffix.
        /// </summary>
        public bool ApiUsername_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Password")]
        [Required]
        public string ApiPassword { get; set; }
        public bool ApiPassword_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Endpoint")]
        [Required]
        public string ApiEndpoint { get; set; }
        public bool ApiEndpoint_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.EnableInstallment")]
        public bool EnableInstallment { get; set; }
        public bool EnableInstallment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.UseDropListInstallment")]
        public bool UseDropListInstallment { get; set; } = false;
        public bool UseDropListInstallment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Enable3DSecure")]
        public bool Enable3DSecure { get; set; }
        public bool Enable3DSecure_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Force3DForDebit")]
        public bool Force3DForDebit { get; set; }
        public bool Force3DForDebit_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Force3DSecure")]
        public bool Force3DSecure { get; set; }
        public bool Force3DSecure_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.MerchantPayFees")]
        public bool MerchantPayFees { get; set; }
        public bool MerchantPayFees_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.Use7SpikesIntegration")]
        public bool Use7SpikesIntegration { get; set; } = false;
        public bool Use7SpikesIntegration_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.LocalizeCashPaymentOption")]
        public bool LocalizeCashPaymentOption { get; set; } = false;
        public bool LocalizeCashPaymentOption_OverrideForStore { get; set; }

        /// <summary>
        /// Holds a resource key as text, used together with LocalizeCashPaymentOption above.
        /// </summary>
        [NopResourceDisplayName("Sylebex.Field.CashPaymentLocalizationResource")]
        public string CashPaymentLocalizationResource { get; set; }
        public bool CashPaymentLocalizationResource_OverrideForStore { get; set; }

        [NopResourceDisplayName("Sylebex.Field.EnableDebugging")]
        public bool EnableDebugging { get; set; }
        public bool EnableDebugging_OverrideForStore { get; set; }

        /// <summary>
        /// AllowHtml lets this value pass ASP.NET MVC request validation, which would otherwise
        /// reject posted text that looks like markup.
        /// </summary>
        [AllowHtml]
        [NopResourceDisplayName("Sylebex.Field.ExtraCss")]
        public string ExtraCss { get; set; }
        public bool ExtraCss_OverrideForStore { get; set; }

        /// <summary>
        /// This is the only setting with no _OverrideForStore flag and no Required attribute, so it
        /// cannot be overridden per store.
        /// </summary>
        [NopResourceDisplayName("Sylebex.Field.ServerIP")]
        public string ServerIP { get; set; }
    }
}
