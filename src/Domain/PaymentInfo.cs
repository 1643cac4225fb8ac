using System;
using Nop.Core;

namespace Sylebex.Plugin.Payment.Domain
{
    /// <summary>
    /// Represents a transaction information
    /// </summary>
    public class PaymentInfo : BaseEntity
    {
        /// <summary>
        /// Order guid
        /// </summary>
        public Guid OrderGuid { get; set; }

        /// <summary>
        /// Transaction code is given by the sylebex
        /// </summary>
        public string Transaction { get; set; }

        /// <summary>
        /// Bank Code
        /// </summary>
        public string BankCode { get; set; }

        /// <summary>
        /// Card Bank Code
        /// </summary>
        public string CardBankCode { get; set; }

        /// <summary>
        /// Card Issuer
        /// </summary>
        public string CardIssuer { get; set; }

        /// <summary>
        /// Card Network
        /// </summary>
        public string CardNetwork { get; set; }

        /// <summary>
        /// Is Pay With 3D
        /// </summary>
        public bool Is3D { get; set; }

        /// <summary>
        /// Installment
        /// </summary>
        public int Installment { get; set; }

        /// <summary>
        /// Amount
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Fees
        /// </summary>
        public decimal Fees { get; set; }

        /// <summary>
        /// Comission
        /// </summary>
        public decimal Comission { get; set; }

        /// <summary>
        /// Currency the amount was converted from.
        /// </summary>
        public string SourceCurrency { get; set; }

        /// <summary>
        /// Currency the amount was charged in.
        /// </summary>
        public string TargetCurrency { get; set; }

        /// <summary>
        /// Rate used to convert SourceCurrency into TargetCurrency.
        /// </summary>
        public decimal CurrencyRate { get; set; }

        /// <summary>
        /// Created on
        /// </summary>
        public DateTime CreatedOn { get; set; }
    }
}
