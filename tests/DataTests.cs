/*
 * Checks against the database that Install and Uninstall add and remove the plug-in's resources,
 * its payment table and its installed mark, and that the payment-record service saves, finds and
 * updates rows. Each step resolves its services inside its own Shop.Request() block, so a later
 * block reads through newly resolved services rather than the objects the earlier block held.
 */
using System;
using System.Linq;
using Nop.Core.Data;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Sylebex.Plugin.Payment.Data;
using Sylebex.Plugin.Payment.Domain;
using Sylebex.Plugin.Payment.Services;
using Xunit;

namespace Sylebex.Plugin.Payment.Tests
{
    /// <summary>Install, Uninstall and the payment records, on PostgreSQL.</summary>
    public class DataTests
    {
        [Fact]
        public void Install_AddsResourcesTableAndMark_UninstallRemovesThem()
        {
            using (Shop.Request())
            {
                var plugin = Shop.Resolve<SylebexProcessor>();
                var localization = Shop.Resolve<ILocalizationService>();
                // Uninstall first so that Install starts from a known state, whatever earlier
                // tests left behind.
                plugin.Uninstall();
                plugin.Install();
                Assert.True(plugin.PluginDescriptor.Installed);
                Assert.Equal("Api Key", localization.GetResource("Sylebex.Field.Username"));
                Assert.True(Shop.TableExists(PaymentInfoMap.TABLE_NAME));

                plugin.Uninstall();
                Assert.False(plugin.PluginDescriptor.Installed);
                // Once the resource is removed, the lookup hands back the key itself instead of
                // the text.
                Assert.Equal("Sylebex.Field.Username", localization.GetResource("Sylebex.Field.Username"));
                Assert.False(Shop.TableExists(PaymentInfoMap.TABLE_NAME));
                // Installs again at the end so that tests run after this one find the plug-in
                // installed.
                plugin.Install();
            }
        }

        [Fact]
        public void PaymentRecords_AreFoundByIdAndOrder_AndSavingWithAnIdUpdatesTheRow()
        {
            var order = new Order { OrderGuid = Guid.NewGuid() };
            var info = new PaymentInfo { OrderGuid = order.OrderGuid, Transaction = "T-1", BankCode = "Bank A", Amount = 10.5m, Installment = 3, CreatedOn = DateTime.Now };
            using (Shop.Request())
            {
                Shop.EnsureInstalled();
                Shop.Resolve<IOrderService>().InsertOrder(order);
                Shop.Resolve<ISylebexService>().SavePaymentInfo(info);
                // Saving a record without an Id inserts it and fills in the new Id, which the
                // later blocks use to look it up.
                Assert.True(info.Id > 0);
            }
            using (Shop.Request())
            {
                var service = Shop.Resolve<ISylebexService>();
                Assert.Equal("T-1", service.GetPaymentInfoById(info.Id).Transaction);
                Assert.Equal(10.5m, service.GetPaymentInfoByOrder(order.OrderGuid).Amount);
                // The order lookup accepts a Guid, its string form, the order's numeric Id or the
                // Order itself, and every form must reach the same row.
                Assert.Equal(info.Id, service.GetPaymentInfoByOrder(order.OrderGuid.ToString()).Id);
                Assert.Equal(info.Id, service.GetPaymentInfoByOrder(order.Id).Id);
                Assert.Equal(info.Id, service.GetPaymentInfoByOrder(order).Id);
                // An unknown Guid or an Id of -1 gives null rather than an exception.
                Assert.Null(service.GetPaymentInfoByOrder(Guid.NewGuid()));
                Assert.Null(service.GetPaymentInfoByOrder(-1));
            }
            using (Shop.Request())
            {
                // A new object that carries an existing Id is saved as an update, not as a second
                // insert.
                Shop.Resolve<ISylebexService>().SavePaymentInfo(new PaymentInfo { Id = info.Id, OrderGuid = order.OrderGuid, Transaction = "T-2", CreatedOn = DateTime.Now });
            }
            using (Shop.Request())
            {
                // Queries the repository directly, bypassing the service, so a duplicate row for
                // this order Guid would make Assert.Single fail.
                var rows = Shop.Resolve<IRepository<PaymentInfo>>().Table.Where(x => x.OrderGuid == order.OrderGuid).ToList();
                Assert.Equal("T-2", Assert.Single(rows).Transaction);
            }
        }
    }
}
