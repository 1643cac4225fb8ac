/*
 * Installs and removes the plugin's localized text resources from a single key-to-text table.
 * Install writes each entry through the plugin's add-or-update call, so running it again
 * overwrites existing texts instead of duplicating them. Uninstall deletes each key from the same
 * table. Because both walk the same Collection, a key that is added, renamed or removed there
 * changes what both touch, and a key renamed after installation is left behind by Uninstall.
 */
using Nop.Core.Plugins;
using Nop.Services.Localization;
using System.Collections.Generic;

namespace Sylebex.Plugin.Payment
{
    /// <summary>
    /// Has only static members, so it is used without an instance; callers pass in the plugin whose
    /// resources are being managed.
    /// </summary>
    public class SylebexLocales {

        /// <summary>
        /// Entries are written one at a time, so if a write throws part way, the entries already
        /// written stay in place and the rest are skipped.
        /// </summary>
        public static void Install(BasePlugin plugin)
        {
            foreach (var row in Collection)
            {
                plugin.AddOrUpdatePluginLocaleResource(row.Key, row.Value);
            }
        }

        /// <summary>
        /// Deletes by key only, so the text values play no part here; entries dropped from
        /// Collection before uninstalling are not deleted.
        /// </summary>
        public static void Uninstall(BasePlugin plugin)
        {
            foreach (var row in Collection)
            {
                plugin.DeletePluginLocaleResource(row.Key);
            }
        }

        /// <summary>
        /// Builds a new dictionary on every read, so Install and Uninstall each get their own copy,
        /// and a caller can change the result without affecting later reads. Keys must be unique: a
        /// duplicate in the initializer throws ArgumentException when the property is read, which
        /// stops both Install and Uninstall. Keys ending in .Hint hold help text for the field key
        /// of the same name without the suffix. Sylebex.CashWithCredit is also the default of the
        /// settings' CashPaymentLocalizationResource, so that key must be kept.
        /// </summary>
        public static Dictionary<string, string> Collection
        {
            get
            {
                // Texts are English. Values with numbered placeholders must be formatted with at
                // least that many arguments in that order: the refund-success text takes two and
                // the refund-failure text takes four.
                return new Dictionary<string, string>
                {
                    { "Sylebex.AmountPerMonth","Amount / Month" },
                    { "Sylebex.InstallmentCount","Count" },
                    { "Sylebex.Customer.Null","Invalide customer information. You should login first." },
                    { "Sylebex.Customer.MissingFirstName", "The first name is missing in your account" },
                    { "Sylebex.Customer.MissingLastName", "The last name is missing in your account"},
                    { "Sylebex.Customer.MissingPhoneNumber", "The phone number is missing in your account"},
                    { "Sylebex.Customer.MissingEmail", "The email address is missing in your account"},
                    { "Sylebex.InvalidInstallmentInfo","The instalmment information is not valid" },
                    { "Sylebex.OnePageCheckOutError","The one page checkout  is not enabled." },
                    { "Sylebex.Installments.Invalid","Invalid installment data" },
                    { "Sylebex.CashWithCredit", "Cash with Credit Card" },
                    { "Sylebex.Field.Username","Api Key" },
                    { "Sylebex.Field.Password","Api Secret" },
                    { "Sylebex.Field.Endpoint","Api Enpoint Url" },
                    { "Sylebex.Field.Enable3DSecure","Enable 3D Secure" },
                    { "Sylebex.Field.EnableInstallment","Enable Installment" },
                    { "Sylebex.Field.UseDropListInstallment","Drop List Installment" },
                    { "Sylebex.Field.Use7SpikesIntegration","Use 7Spikes Integration" },
                    { "Sylebex.Field.LocalizeCashPaymentOption","Localize Cash Payment Option" },
                    { "Sylebex.Field.CashPaymentLocalizationResource","Cash Payment Localization Resource" },
                    { "Sylebex.Field.ExtraCss","Extra Css" },
                    { "Sylebex.Field.Use3D","Use 3D Secure" },
                    { "Sylebex.Field.Force3DSecure","Force 3D Secure" },
                    { "Sylebex.Field.Force3DForDebit","Force 3D for Debit" },
                    { "Sylebex.Field.EnableDebugging","Enable Debugging" },
                    { "Sylebex.Field.MerchantPayFees","Merchant Pay Fees" },
                    { "Sylebex.Field.ServerIP","Server IP" },
                    { "Sylebex.Payment.Total","Total" },
                    { "Sylebex.Payment.Installment","Installment Count" },
                    { "Sylebex.Payment.Bank","Bank" },
                    { "Sylebex.Payment.CardIssuer","Card Issuer" },
                    { "Sylebex.Payment.GateWay","Gateway" },
                    { "Sylebex.Payment.Currency","Currency" },
                    { "Sylebex.Payment.Commission","Commission" },
                    { "Sylebex.Payment.PayWith3D.Label","3D Secure" },
                    { "Sylebex.Payment.PayWith3D.NoValue","No" },
                    { "Sylebex.Payment.PayWith3D.YesValue","Yes" },
                    { "Sylebex.Payment.GrandTotal","Grand Total" },
                    { "Sylebex.Field.Username.Hint","The API Key of the your account. Check your account in Sylebex to get this information." },
                    { "Sylebex.Field.Password.Hint","The API Secret key of your account. Check your account in Sylebex to get this information." },
                    { "Sylebex.Field.ExtraCss.Hint","Your custom CSS to customize the checkout page" },
                    { "Sylebex.Field.Endpoint.Hint","Api Url that is associated with your Sylebex account." },
                    { "Sylebex.Field.Enable3DSecure.Hint","Let customers use 3D secure option in payment" },
                    { "Sylebex.Field.Force3DSecure.Hint","If checked, then option 3D secure will removed from the fronend and all payment will be handled by 3D secure" },
                    { "Sylebex.Field.EnableInstallment.Hint","Let customers pay their orders with installment." },
                    { "Sylebex.Field.UseDropListInstallment.Hint","Whether to render installments in a Table or in a Drop List" },
                    { "Sylebex.Field.Use7SpikesIntegration.Hint","You should enable this option if you have enabled SevenSpikes.Nop.Plugins.RealOnePageCheckout plugin in your site. Otherwise, the payment method will not work correctly." },
                    { "Sylebex.Field.LocalizeCashPaymentOption.Hint","Displays a textet insted of 1 in the installment option." },
                    { "Sylebex.Field.CashPaymentLocalizationResource.Hint","The resource that use to localize the cash-payment option" },
                    { "Sylebex.Field.EnableDebugging.Hint","Enable logging request/response to/from Sylebex to monitor the transaction for debugging purposes" },
                    { "Sylebex.Field.MerchantPayFees.Hint","If checked, the Merchant will pay the fees for the service, otherwise, the fees will be added to the order's total so that the customer will be them." },
                    { "Sylebex.Field.ServerIP.Hint","The server's IP that host your E-Commerce website." },
                    { "Sylebex.InvalidResponse","Failed to process your request. Please try again." },
                    { "Sylebex.InvalidRequest","Invalid payment request" },
                    { "Sylebex.ServerError","Unexpected error occured" },
                    { "Sylebex.FailMessage","We are sorry, your order is canceled because the payment is not succeded" },
                    { "Sylebex.MissingTransactionId","Cannot proceed because the transaction id is missing." },
                    { "Sylebex.PaymentError","Sorry, we can not complete your request. Please try again." },
                    { "Sylebex.RedundSucceeded","A refund transaction is successfully made. Total Refund: '{0}', Transaction Id: '{1}'" },
                    { "Sylebex.RedundFiled","Refund Transaction fialed. Code: {0}, Amount: {1}, Error: '{2}', Transaction ID: '{3}'" },
                    { "Sylebex.ConflictIn3DSecure","Sorry, it looks that something wrong happend. We think you are safe but it is better to double check with us. Please contact us soon." }
                };
            }
        }
    }
}
