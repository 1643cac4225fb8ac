/*
 * Declares how PaymentInfo records are saved and found. A record can be found by its own id or by
 * its order, given as a Guid, an int id, a string or an Order.
 */
using Sylebex.Plugin.Payment.Domain;
using System;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Authentication;
using Nop.Services.Authentication.External;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;

namespace Sylebex.Plugin.Payment.Services
{
    public interface ISylebexService
    {
        void SavePaymentInfo(PaymentInfo payment);
        PaymentInfo GetPaymentInfoById(int id);
        PaymentInfo GetPaymentInfoByOrder(Guid guid);
        PaymentInfo GetPaymentInfoByOrder(int orderId);
        /// <summary>
        /// This overload takes the order key as a string.
        /// </summary>
        PaymentInfo GetPaymentInfoByOrder(string guid);
        PaymentInfo GetPaymentInfoByOrder(Order order);
    }
}
