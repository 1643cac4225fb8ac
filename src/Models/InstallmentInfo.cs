/*
 * Json.NET shapes for installment options. Each bank entry gives its bank, gateway and image, a 3D
 * flag held as an integer, and a list of items. Each item pairs an installment count with a
 * commission.
 */
namespace Sylebex.Plugin.Payment.Models
{
    public class InstallmentInfo
    {
        [Newtonsoft.Json.JsonProperty("bank")]
        public string Bank { get; set; }
        [Newtonsoft.Json.JsonProperty("gateway")]
        public string Gateway { get; set; }
        [Newtonsoft.Json.JsonProperty("image")]
        public string Image { get; set; }
        [Newtonsoft.Json.JsonProperty("has3d")]
        public int Has3D { get; set; }
        [Newtonsoft.Json.JsonProperty("installments")]
        public InstallmentItem[] Items { get; set; }
    }
    public class InstallmentItem
    {
        [Newtonsoft.Json.JsonProperty("count")]
        public int Count { get; set; }
        /// <summary>
        /// A double here, while the processor works with commissions as decimal.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("commission")]
        public double Commission { get; set; }

    }
}
