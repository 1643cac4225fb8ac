/*
 * Holds a fallback installment count, 3D support flag and commission.
 */
namespace Sylebex.Plugin.Payment.Services.Data
{
    public class DefaultBankInfo
    {
        public int Installment { get; set; }
        public bool Support3D { get; set; }
        public decimal Comission { get; set; }
    }
}
