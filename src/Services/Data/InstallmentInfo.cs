/*
 * Describes one installment option for an amount, with the total and fees computed from Commission
 * treated as a fraction.
 */
namespace Sylebex.Plugin.Payment.Services.Data
{
    public class InstallmentInfo
    {
        #region Public Properties
        public decimal Amount { get; set; }
        /// <summary>
        /// With Amount 100 and Commission 0.05, TotalAmount is 105 and Fees is 5.
        /// </summary>
        public decimal TotalAmount => Amount * (decimal.One + Commission);
        public decimal Fees => Amount * Commission;
        public int Count { get; set; }
        public decimal Commission { get; set; }
        public string Bank { get; set; }
        public string Gateway { get; set; }
        public string Image { get; set; }
        public bool Support3D { get; set; }
        #endregion
    }
}
