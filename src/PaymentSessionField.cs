/*
 * Names the per-payment values that ISylebexApiService reads and writes through GetPaymentInfo and
 * SetPaymentInfo.
 */
namespace Sylebex.Plugin.Payment
{
    public enum PaymentSessionField
    {
        Use3D,
        Bin,
        BankCode,
        BankName,
        Gateway,
        Comission,
        Total,
        Fees,
        Installment,
        Html3DResponse
    }
}
