using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Mvc;

namespace Sylebex.Plugin.Payment.Models
{
    /// <summary>
    /// A view model for the checkout completed page.
    /// </summary>
    public class CheckoutCompletedModel : BaseNopModel
    {
        public Order Order { get; set; }
        public int OrderId { get; set; }
        public bool OnePageCheckoutEnabled { get; set; }

    }
}
