/*
 * Plain data holders describing a bank's code, name, gateway, image and 3D support, plus its
 * installment options, each pairing a count with a commission.
 */
using System.Collections.Generic;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class BankInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Gateway { get; set; }
        public string Image { get; set; }
        public bool Support3D { get; set; }
        public IList<Installment> Installments { get; set; }
    }

    public class Installment
    {
        public int Count { get; set; }
        public decimal Commission { get; set; }
    }
}
