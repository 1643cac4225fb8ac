/*
 * Holds the card, customer and amount data for one payment. ToNameValueCollection flattens it into
 * form fields and uses every property except BankCode and Gateway.
 */
using System.Collections.Specialized;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class SylebexPaymentRequest
    {
        public string CardNumber { get; set; }

        public string CardHolder { get; set; }

        public string CardCVC { get; set; }

        public int CardExpiryYear { get; set; }

        public int CardExpiryMonth { get; set; }

        public string CustomerFirstName { get; set; }

        public string CustomerLastName { get; set; }

        public string CustomerPhone { get; set; }

        public string CustomerEmail { get; set; }

        public string PaymentTitle { get; set; }

        public string CurrencyCode { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Defaults to 1, so a request that never sets it sends installments as 1.
        /// </summary>
        public int Installment { get; set; } = 1;

        public string ReturnUrl { get; set; }

        public string BankCode { get; set; }

        public string Gateway { get; set; }

        public string PassiveData { get; set; }

        public NameValueCollection ToNameValueCollection(bool withReturnUrl = false)
        {
            // Rounds to two decimals before formatting; decimal.Round uses banker's rounding by
            // default, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
            var formatedAmount = SylebexHelper.ToString(decimal.Round(Amount, 2), true);
            var nvc = new NameValueCollection();
            nvc.Add("cc_name", CardHolder);
            nvc.Add("cc_number", CardNumber);
            // The month is zero-padded to two digits (3 gives "03"), while the year is sent as its
            // plain number.
            nvc.Add("cc_month", CardExpiryMonth.ToString().PadLeft(2, '0'));
            nvc.Add("cc_year", CardExpiryYear.ToString());
            // CardCVC must be set, because calling ToString on null throws; other null string
            // properties are added as null values.
            nvc.Add("cc_cvc", CardCVC.ToString());
            nvc.Add("total", formatedAmount);
            nvc.Add("currency", CurrencyCode);
            nvc.Add("installments", Installment.ToString());
            nvc.Add("passive_data", PassiveData);
            nvc.Add("customer_firstname", CustomerFirstName);
            nvc.Add("customer_lastname", CustomerLastName);
            nvc.Add("customer_phone", CustomerPhone);
            nvc.Add("customer_email", CustomerEmail);
            nvc.Add("payment_title", PaymentTitle);
            // return_url is added only when the caller passes true.
            if (withReturnUrl)
                nvc.Add("return_url", ReturnUrl);
            return nvc;
        }
    }
}
