/*
 * Wraps the transaction records found under the JSON key transactions, staying null when that key
 * is missing.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class ReconciliationRowsResponse
    {
        [JsonProperty(propertyName: "transactions")]
        public List<CheckTransactionResponse> Transactions { get; set; }
    }
}
