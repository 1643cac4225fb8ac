/*
 * Registers six fixed URLs under the Sylebex prefix, each mapped to an action on the Sylebex
 * controller. Every route limits controller lookup to the plugin's controllers namespace, so a
 * same-named controller elsewhere is not picked. The processor builds two of these paths by hand
 * from the store location. It sends SecureResponse to the gateway as the payment's return address.
 * It sends the shopper to SecureRequest once a 3D redirect response has been stored.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Nop.Web.Framework.Mvc.Routes;

namespace Sylebex.Plugin.Payment
{
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// A fixed priority of 30 that the host uses when ordering this provider's routes against
        /// other route providers.
        /// </summary>
        public int Priority
        {
            get
            {
                return 30;
            }
        }

        public void RegisterRoutes(RouteCollection routes)
        {
            routes.MapRoute("Sylebex.CardInfo", "Sylebex/CardInfo",
                 new { controller = "Sylebex", action = "CardInfo" },
                 new[] { "Sylebex.Plugin.Payment.Controllers" }
            );

            routes.MapRoute("Sylebex.Options", "Sylebex/Options",
                         new { controller = "Sylebex", action = "Options" },
                         new[] { "Sylebex.Plugin.Payment.Controllers" }
                    );

            routes.MapRoute("Sylebex.Secure.Response", "Sylebex/SecureResponse",
                      new { controller = "Sylebex", action = "SecureResponse" },
                      new[] { "Sylebex.Plugin.Payment.Controllers" }
                 );
            routes.MapRoute("Sylebex.Secure.Request", "Sylebex/SecureRequest",
                     new { controller = "Sylebex", action = "SecureRequest" },
                     new[] { "Sylebex.Plugin.Payment.Controllers" }
                );
            // The path has two segments while the action is OrderFail, so links must use the path
            // and not the action name.
            routes.MapRoute("Sylebex.Order.Fail", "Sylebex/Order/Fail",
                     new { controller = "Sylebex", action = "OrderFail" },
                     new[] { "Sylebex.Plugin.Payment.Controllers" }
                );

            routes.MapRoute("Sylebex.Commission.Update", "Sylebex/Commission/Update",
                    new { controller = "Sylebex", action = "UpdateCommission" },
                    new[] { "Sylebex.Plugin.Payment.Controllers" }
               );
        }
    }
}
