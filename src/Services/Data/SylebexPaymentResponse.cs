/*
 * Extends a gateway response with payment details. The constructor copies every base field from an
 * existing response, then reads optional values out of its parsed JSON object. Each value is
 * assigned only when its key is non-null, so absent keys leave numbers at zero and strings null.
 */
using System;
using Newtonsoft.Json;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class SylebexPaymentResponse : SylebexResponse
    {
        public SylebexPaymentResponse(SylebexResponse response)
        {
            Success = response.Success;
            Message = response.Message;
            ErrorCode = response.ErrorCode;
            TransactionId = response.TransactionId;
            RawContent = response.RawContent;
            JsonObject = response.JsonObject;
            Is3DResponse = response.Is3DResponse;
            Html = response.Html;
            Time = response.Time;

            // When there is no parsed JSON, only the copied base fields are set.
            if (JsonObject != null)
            {
                if (JsonObject.type != null)
                {
                    Type = JsonObject.type.ToString();
                }
                if (JsonObject.total != null)
                {
                    // Totals and rates are converted through SylebexHelper.ToDecimal rather than
                    // cast directly.
                    Amount = SylebexHelper.ToDecimal(JsonObject.total);
                }

                if (JsonObject.bank_id != null)
                {
                    BankCode = JsonObject.bank_id.ToString();
                }
                if (JsonObject.installments != null)
                {
                    // Convert.ToInt32 throws if installments holds a value that cannot be read as
                    // an integer.
                    Installment = Convert.ToInt32(JsonObject.installments);
                }
                if (JsonObject.conversion_rate != null)
                {
                    ExchangeRate = SylebexHelper.ToDecimal(JsonObject.conversion_rate);
                }
                if (JsonObject.currency != null)
                {
                    // The JSON key currency fills ExcahngeCurrency, while original_currency fills
                    // Currency below.
                    ExcahngeCurrency = JsonObject.currency.ToString();
                }
                if (JsonObject.original_currency != null)
                {
                    Currency = JsonObject.original_currency.ToString();
                }
                if (JsonObject.passive_data != null)
                {
                    PasiveData = JsonObject.passive_data.ToString();
                }
            }
        }
        /// <summary>
        /// Stays 0 when total is missing from the JSON.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal ExchangeRate { get; set; }
        public int Installment { get; set; }
        public string Type { get; set; }
        public string BankCode { get; set; }
        public string Currency { get; set; }
        public string ExcahngeCurrency { get; set; }
        public string PasiveData { get; set; }
    }
}
