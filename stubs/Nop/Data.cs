// Stand-in for the shop platform (Nop.Data): the data settings file, the context contract, the EF
// repository and the plug-in table drop, written from the plug-in's callers.
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Nop.Core;
using Nop.Core.Data;

namespace Nop.Data
{
    public interface IDbContext
    {
        IDbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity;
        int SaveChanges();
    }

    public class EfRepository<T> : IRepository<T> where T : BaseEntity
    {
        private readonly IDbContext _context;

        public EfRepository(IDbContext context)
        {
            this._context = context;
        }

        protected IDbSet<T> Entities
        {
            get { return _context.Set<T>(); }
        }

        public IQueryable<T> Table
        {
            get { return Entities; }
        }

        public T GetById(object id)
        {
            return Entities.Find(id);
        }

        /// <summary>
        /// Unlike the shop platform's repository, which throws ArgumentNullException for a null
        /// entity, this Insert checks nothing before adding and saving.
        /// </summary>
        public void Insert(T entity)
        {
            Entities.Add(entity);
            _context.SaveChanges();
        }

        /// <summary>Saves the entity's changes; one that the context does not track is attached as modified.</summary>
        public void Update(T entity)
        {
            // The platform's Update only checks for null and saves; this one also attaches a
            // detached entity as modified, and needs the context to be a DbContext.
            var entry = ((DbContext)_context).Entry(entity);
            if (entry.State == EntityState.Detached)
            {
                Entities.Attach(entity);
                entry.State = EntityState.Modified;
            }
            _context.SaveChanges();
        }
    }

    public class DataSettings
    {
        public string DataProvider { get; set; }
        public string DataConnectionString { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(DataProvider) && !string.IsNullOrEmpty(DataConnectionString);
        }
    }

    /// <summary>Reads App_Data/Settings.txt beside the application: "DataProvider: ..." and "DataConnectionString: ...".</summary>
    public class DataSettingsManager
    {
        public virtual DataSettings LoadSettings()
        {
            var settings = new DataSettings();
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Settings.txt");
            if (!File.Exists(file))
                return settings;
            foreach (var line in File.ReadAllLines(file))
            {
                var separator = line.IndexOf(':');
                if (separator < 0)
                    continue;
                var value = line.Substring(separator + 1).Trim();
                switch (line.Substring(0, separator).Trim())
                {
                    case "DataProvider":
                        settings.DataProvider = value;
                        break;
                    case "DataConnectionString":
                        settings.DataConnectionString = value;
                        break;
                }
            }
            return settings;
        }
    }

    public static class DbContextExtensions
    {
        /// <summary>Drops the plug-in's table if it is there.</summary>
        public static void DropPluginTable(this DbContext context, string tableName)
        {
            context.Database.ExecuteSqlCommand("DROP TABLE IF EXISTS " + PostgreSqlProviderServices.QuoteIdentifier(tableName));
        }
    }
}
