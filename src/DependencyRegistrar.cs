/*
 * Wires the plugin into the Autofac container at startup. It registers a named data context for
 * the plugin's own tables and binds the order-total calculator, the plugin service and the API
 * client once per lifetime scope. The PaymentInfo repository is built on that named context rather
 * than the default one.
 */
using Autofac;
using Autofac.Core;
using Sylebex.Plugin.Payment.Data;
using Sylebex.Plugin.Payment.Domain;
using Sylebex.Plugin.Payment.Extensions;
using Sylebex.Plugin.Payment.Services;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Services.Orders;

namespace Sylebex.Plugin.Payment
{
    public class DependencyRegistrar : IDependencyRegistrar
    {
        /// <summary>
        /// The repository registration resolves its IDbContext by this same name, so the two must
        /// stay identical.
        /// </summary>
        private const string CONTEXT_NAME = "nop_object_context_sylebex_payment";

        public int Order
        {
            get { return 10; }
        }

        public void Register(ContainerBuilder builder, ITypeFinder typeFinder)
        {
            this.RegisterPluginDataContext<SylebexObjectContext>(builder, CONTEXT_NAME);

            // Service
            builder.RegisterType<SylebexOrderTotalCalculationService>().As<IOrderTotalCalculationService>().InstancePerLifetimeScope();
            builder.RegisterType<SylebexService>().As<ISylebexService>().InstancePerLifetimeScope();
            builder.RegisterType<SylebexApiService>().As<ISylebexApiService>().InstancePerLifetimeScope();

            builder.RegisterType<EfRepository<PaymentInfo>>().As<IRepository<PaymentInfo>>().WithParameter(ResolvedParameter.ForNamed<IDbContext>(CONTEXT_NAME)).InstancePerLifetimeScope();
        }
    }
}
