using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Nop.Core;
using Nop.Data;
using Sylebex.Plugin.Payment.Data;
using System.Data.Entity.Infrastructure;
using Sylebex.Plugin.Payment.Domain;

namespace Sylebex.Plugin.Payment.Data
{
    /// <summary>
    /// Object context
    /// </summary>
    public class SylebexObjectContext : DbContext, IDbContext
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="nameOrConnectionString"></param>
        public SylebexObjectContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }

        /// <summary>
        /// Get or set a value indicating whether proxy generation is enabled for the context
        /// </summary>
        public bool ProxyCreationEnabled
        {
            get
            {
                return this.Configuration.ProxyCreationEnabled;
            }
            set
            {
                this.Configuration.ProxyCreationEnabled = value;
            }
        }

        /// <summary>
        /// Set synchronization mode
        /// </summary>
        public bool AutoDetectChangesEnabled
        {
            get
            {
                return this.Configuration.AutoDetectChangesEnabled;
            }
            set
            {
                this.Configuration.AutoDetectChangesEnabled = value;
            }
        }

        IDbSet<TEntity> IDbContext.Set<TEntity>()
        {
            return base.Set<TEntity>();
        }

        /// <summary>
        /// Execute stores procedure and load a list of entities at the end
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="commandText">Command text</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Entities</returns>
        public IList<TEntity> ExecuteStoredProcedureList<TEntity>(string commandText, params object[] parameters) where TEntity : BaseEntity, new()
        {
            return Database.SqlQuery<TEntity>(commandText, parameters).ToList();
        }

        /// <summary>
        /// Creates a raw SQL query that will return elements as instances of the specified type
        /// </summary>
        /// <typeparam name="TElement">The type of object returned by the query.</typeparam>
        /// <param name="sql">The SQL query string.</param>
        /// <param name="parameters">The parameters to apply to the SQL query string.</param>
        /// <returns>Result</returns>
        public IEnumerable<TElement> SqlQuery<TElement>(string sql, params object[] parameters)
        {
            return Database.SqlQuery<TElement>(sql, parameters);
        }

        /// <summary>
        /// Executes the given DDL/DML command against the database.
        /// </summary>
        /// <param name="sql">The command string</param>
        /// <param name="timeout">Timeout value, in seconds. A null value indicates that the default value of the underlying provider will be used</param>
        /// <param name="parameters">The parameters to apply to the command string.</param>
        /// <returns>The result returned by the database after executing the command.</returns>
        public int ExecuteSqlCommand(string sql, int? timeout = null, params object[] parameters)
        {
            // The previous timeout is put back after the command so one call's timeout does not
            // persist on the shared context.
            var previousTimeout = Database.CommandTimeout;
            // A null timeout keeps the provider default.
            if (timeout.HasValue)
                Database.CommandTimeout = timeout;
            try
            {
                return Database.ExecuteSqlCommand(sql, parameters);
            }
            finally
            {
                // Also when the command throws, so the changed timeout does not stay in place.
                Database.CommandTimeout = previousTimeout;
            }
        }

        /// <summary>
        /// Detach an entity
        /// </summary>
        /// <param name="entity">Entity</param>
        public void Detach(object entity)
        {
            // ObjectContext.Detach needs a tracked entity, so null is refused up front.
            if (entity == null)
                throw new ArgumentNullException("entity");

            ((IObjectContextAdapter)this).ObjectContext.Detach(entity);
        }

        /// <summary>
        /// Configure the entity model itself.
        /// </summary>
        /// <param name="modelBuilder">Builder</param>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // No initializer runs, so EF never creates or migrates the table on its own; Install
            // does that.
            System.Data.Entity.Database.SetInitializer<SylebexObjectContext>(null);
            modelBuilder.Configurations.Add(new PaymentInfoMap());
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Install
        /// </summary>
        public void Install()
        {
            // Generates the script for every entity in this model, which is only PaymentInfo.
            var dbScript = ((IObjectContextAdapter)this).ObjectContext.CreateDatabaseScript();
            Database.ExecuteSqlCommand(dbScript);
            this.SaveChanges();
        }

        /// <summary>
        /// Uninstall
        /// </summary>
        public void Uninstall()
        {
            // Every table this context owns must be listed here or it stays behind after
            // uninstall.
            var tablesToDrop = new string[]{
                PaymentInfoMap.TABLE_NAME,
            };

            foreach (var t in tablesToDrop)
                this.DropPluginTable(t);
            this.SaveChanges();
        }
    }
}
