/*
 * Holds a status string and the bank installment entries that Json.NET reads from the JSON "data"
 * field.
 */
namespace Sylebex.Plugin.Payment.Models
{
    public class InstallmentApiResponse
    {
        public string Status { get; set; }
        [Newtonsoft.Json.JsonProperty("data")]
        public InstallmentInfo[] Installments { get; set; }

    }

}
