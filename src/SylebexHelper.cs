/*
 * Holds per-checkout payment details and reads and writes checkout state kept in the ASP.NET
 * session. SylebexSessionInfo stores card, bank, installment and amount values behind a
 * field-keyed Set and Get pair, with decimals parsed in the invariant culture through
 * SylebexHelper.ToDecimal. The static helpers convert and format decimals and look up a bank's
 * commission for an installment count in an API response. They also save and fetch the 3D redirect
 * HTML, the pending payment request and the payment method type under fixed session keys, so a get
 * only returns something after the matching save in the same session.
 */
using Sylebex.Plugin.Payment.Models;
using Nop.Core.Infrastructure;
using Nop.Services.Payments;
using System;
using System.Globalization;
using System.Web;

namespace Sylebex.Plugin.Payment
{
    public class SylebexSessionInfo
    {
        public bool Use3D { get; set; }
        public string Bin { get; set; }
        public string BankCode { get; set; }
        public string BankName { get; set; }
        public string Gateway { get; set; }
        public decimal Comission { get; set; }
        public decimal Total { get; set; }
        public decimal Fees { get; set; }
        public int Installment { get; set; }
        public string Html3DResponse { get; set; }

        /// <summary>
        /// Converts the loosely typed value to the property's type before storing it, so a string
        /// "3" sets Installment to 3 and null gives an empty string, zero or false. An
        /// unconvertible value throws from Convert, and a field outside the listed cases throws
        /// ArgumentException.
        /// </summary>
        public void Set(PaymentSessionField property, object value)
        {
            switch (property)
            {
                case PaymentSessionField.Bin:
                    Bin = Convert.ToString(value);
                    break;
                case PaymentSessionField.Use3D:
                    Use3D = Convert.ToBoolean(value);
                    break;
                case PaymentSessionField.BankCode:
                    BankCode = Convert.ToString(value);
                    break;
                case PaymentSessionField.BankName:
                    BankName = Convert.ToString(value);
                    break;
                case PaymentSessionField.Gateway:
                    Gateway = Convert.ToString(value);
                    break;
                case PaymentSessionField.Fees:
                    Fees = SylebexHelper.ToDecimal(value);
                    break;
                case PaymentSessionField.Total:
                    Total = SylebexHelper.ToDecimal(value);
                    break;
                case PaymentSessionField.Comission:
                    Comission = SylebexHelper.ToDecimal(value);
                    break;
                case PaymentSessionField.Installment:
                    Installment = Convert.ToInt32(value);
                    break;
                case PaymentSessionField.Html3DResponse:
                    Html3DResponse = Convert.ToString(value);
                    break;
                default:
                    throw new ArgumentException(string.Format("Unrecognizd property '{0}'", property));
            }
        }

        /// <summary>
        /// Boxes the property's value and casts it to T, so T must be the property's exact type:
        /// Get&lt;decimal&gt; on Total works, but Get&lt;int&gt; on Total throws
        /// InvalidCastException because an unboxing cast does not convert.
        /// </summary>
        public T Get<T>(PaymentSessionField property)
        {
            object result = null;
            switch (property)
            {
                case PaymentSessionField.Bin:
                    result = Bin;
                    break;
                case PaymentSessionField.Use3D:
                    result = Use3D;
                    break;
                case PaymentSessionField.BankCode:
                    result = BankCode;
                    break;
                case PaymentSessionField.BankName:
                    result = BankName;
                    break;
                case PaymentSessionField.Gateway:
                    result = Gateway;
                    break;
                case PaymentSessionField.Fees:
                    result = Fees;
                    break;
                case PaymentSessionField.Total:
                    result = Total;
                    break;
                case PaymentSessionField.Comission:
                    result = Comission;
                    break;
                case PaymentSessionField.Installment:
                    result = Installment;
                    break;
                case PaymentSessionField.Html3DResponse:
                    result = Html3DResponse;
                    break;
                default:
                    throw new ArgumentException(string.Format("Unrecognizd property '{0}'", property));
            }
            return (T)result;
        }
    }

    public static class SylebexHelper
    {
        private static HttpContextBase _httpContext;

        public const string PAYMENT_METHOD_NAME = "Sylebex.Plugin.Payment";

        private static HttpContextBase HttpContext
        {
            get
            {
                if(_httpContext == null)
                    _httpContext = EngineContext.Current.Resolve<HttpContextBase>();
                return _httpContext;
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "12.50" reads as 12.5 whatever the server culture;
        /// null gives zero and malformed text throws.
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same conversion, but any failure returns defaultValue instead of throwing, so
        /// ToDecimal("abc", 0m) gives 0.
        /// </summary>
        public static decimal ToDecimal(object value, decimal defaultValue)
        {
            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The invariant default always uses a dot as decimal separator, matching what ToDecimal
        /// parses back; false uses the current thread culture.
        /// </summary>
        public static string ToString(decimal value, bool invariantCulture = true)
        {
            if (invariantCulture)
                return value.ToString(CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Scans the response's banks for an exact, case-sensitive name match, then that bank's
        /// items for the requested installment count, and returns the first matching commission. A
        /// null response, a blank bank or no match gives zero. For example, bank "X" with items of
        /// counts 1 and 3 and installment 3 returns the count-3 item's commission.
        /// </summary>
        public static decimal GetCommission(InstallmentApiResponse info, string bank, int installment)
        {
            if (info == null || string.IsNullOrWhiteSpace(bank))
                return decimal.Zero;

            foreach (var bi in info.Installments)
            {
                if (bi.Bank != bank)
                    continue;
                foreach (var ii in bi.Items)
                {
                    if (ii.Count == installment)
                        return Convert.ToDecimal(ii.Commission);
                }
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Returns null when nothing was saved under this key in the current session or the stored
        /// value is not a string.
        /// </summary>
        public static string Get3DRedirctResponse()
        {
            var session = System.Web.HttpContext.Current.Session;
            return session["Sylebex3DRedirectHtml"] as string;
        }

        public static void Save3DRedirctResponse(string html)
        {
            var session = System.Web.HttpContext.Current.Session;
            session["Sylebex3DRedirectHtml"] =  html;
        }

        /// <summary>
        /// Returns null unless Save3DPaymentRequest stored a request earlier in this same session.
        /// </summary>
        public static ProcessPaymentRequest Get3DPaymentRequest()
        {
            var session = System.Web.HttpContext.Current.Session;
            return session["Sylebex3DPaymentRequest"] as ProcessPaymentRequest;
        }

        public static void Save3DPaymentRequest(ProcessPaymentRequest request)
        {
            var session = System.Web.HttpContext.Current.Session;
            session["Sylebex3DPaymentRequest"] = request;
        }

        /// <summary>
        /// Falls back to Standard when nothing is stored; a stored value is unboxed directly, so it
        /// must have been saved as a PaymentMethodType.
        /// </summary>
        public static PaymentMethodType GetPaymentMethodType()
        {
            var session = System.Web.HttpContext.Current.Session;
            object obj = session["SylebexPaymentMethodType"];
            if(obj == null)
                return PaymentMethodType.Standard;
            return (PaymentMethodType) obj;
        }

        public static void SetPaymentMethodType(PaymentMethodType request)
        {
            var session = System.Web.HttpContext.Current.Session;
            session["SylebexPaymentMethodType"] = request;
        }
    }
}
