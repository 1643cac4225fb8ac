/*
 * Holds the plugin's configuration: API credentials and endpoint, 3D Secure and installment
 * switches, fee handling, debugging and custom CSS.
 */
using Nop.Core.Configuration;

namespace Sylebex.Plugin.Payment
{
    public class SylebexSettings: ISettings
    {
        public string ApiUsername { get; set; }
        public string ApiPassword { get; set; }
        public string ApiEndpoint { get; set; }
        public bool Enable3DSecure { get; set; }
        public bool Force3DSecure { get; set; }
        public bool Force3DForDebit { get; set; }
        public bool EnableInstallment { get; set; }
        public bool UseDropListInstallment { get; set; } = false;

        public bool Use7SpikesIntegration { get; set; } = false;
        public bool LocalizeCashPaymentOption { get; set; } = false;
        /// <summary>
        /// Defaults to the key of a text that SylebexLocales installs, so the cash option resolves
        /// to an existing resource until this is changed.
        /// </summary>
        public string CashPaymentLocalizationResource { get; set; } = "Sylebex.CashWithCredit";
        public bool MerchantPayFees { get; set; }
        public bool EnableDebugging { get; set; }
        public string ExtraCss { get; set; }
    }
}
