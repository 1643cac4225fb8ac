/*
 * Describes a card identified by its Bin, with issuer, type, bank code and installment items, and
 * derives the card network from the Bin's leading digits using regular expressions.
 */
using System;
using System.Collections.Generic;
using Sylebex.Plugin.Payment.Models;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class CardInfo
    {
        #region Public Properties
        public string Bin { get; set; }
        public string Issuer { get; set; }
        public string Type { get; set; }
        public string Brand { get; set; }
        public string Level { get; set; }
        public string Network { get; set; }
        public string BankCode { get; set; }
        public string Image { get; set; }
        public string Country { get; set; }
        public bool IsVirtual { get; set; }
        #endregion

        /// <summary>
        /// Starts as an empty list, so callers can add items without a null check.
        /// </summary>
        public List<InstallmentItem> Installments { get; set; } = new List<InstallmentItem>();

        public string Category
        {
            get
            {
                // Checks run Visa, then MasterCard, then American Express; a null, empty or
                // unmatched Bin yields "None". For example, "5412" fails ^4 and matches ^5[1-5],
                // giving MasterCard.
                if (!String.IsNullOrEmpty(Bin))
                {
                    var visaPattern = "^4";
                    var americanExpressPattern = "^3[47]";
                    var masterCardPattern = "^5[1-5]";

                    if (System.Text.RegularExpressions.Regex.IsMatch(Bin, visaPattern))
                        return "Visa";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(Bin, masterCardPattern))
                        return "MasterCard";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(Bin, americanExpressPattern))
                        return "AmericanExpress";
                }

                return "None";
            }
        }
    }
}
