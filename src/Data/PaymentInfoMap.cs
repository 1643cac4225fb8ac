/*
 * Tells Entity Framework how to map PaymentInfo: table Sylebex_PaymentInfo, Id as the primary key,
 * and Transaction as a required column of at most 255 characters.
 */
using System.Data.Entity.ModelConfiguration;
using Sylebex.Plugin.Payment.Domain;
using Nop.Core.Domain.Customers;

namespace Sylebex.Plugin.Payment.Data
{
    /// <summary>
    /// Represents a PaymentInfo mapping configuration.
    /// </summary>
    public class PaymentInfoMap : EntityTypeConfiguration<PaymentInfo>
    {
        #region Ctor

        /// <summary>
        /// The object context's Uninstall also reads this constant and drops the table by this
        /// name.
        /// </summary>
        public const string TABLE_NAME = "Sylebex_PaymentInfo";

        /// <summary>
        /// Ctor
        /// </summary>
        public PaymentInfoMap()
        {
            ToTable(TABLE_NAME);
            HasKey(m => m.Id);
            this.Property(m => m.Transaction).HasMaxLength(255).IsRequired();
        }
        #endregion
    }

}
