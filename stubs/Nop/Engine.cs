// Stand-in for the shop platform (Nop.Core.Infrastructure, Nop.Core.Plugins): the engine that builds the
// Autofac container as the shop does, the type finder, and the plug-in descriptors and installed marks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Autofac;
using Nop.Core.Infrastructure.DependencyManagement;

namespace Nop.Core.Infrastructure
{
    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>();
    }

    /// <summary>Finds types in the assemblies of the application folder (and its bin folder).</summary>
    public class AppDomainTypeFinder : ITypeFinder
    {
        public AppDomainTypeFinder()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var dir in new[] { baseDir, Path.Combine(baseDir, "bin") }.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(dir, "*.dll"))
                {
                    try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                    catch (Exception) { }
                }
        }

        public IEnumerable<Type> FindClassesOfType<T>()
        {
            return FindClassesOfType(typeof(T));
        }

        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom)
        {
            // The framework's and the tools' assemblies hold no types of the shop's or its plug-ins'.
            var skip = new System.Text.RegularExpressions.Regex("^(System|mscorlib|Microsoft|Mono|xunit|testhost|Autofac|EntityFramework|Npgsql|FluentValidation|Newtonsoft)");
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !skip.IsMatch(a.GetName().Name)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types)
                    if (assignTypeFrom.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
                        yield return t;
            }
        }
    }

    /// <summary>
    /// Builds one container: every IDependencyRegistrar found, lower Order first (the host's own has Order 0).
    /// Within a web request, services come from that request's lifetime scope.
    /// </summary>
    public class NopEngine
    {
        private const string ScopeKey = "nop.lifetimescope";

        public IContainer Container { get; private set; }

        public void Initialize()
        {
            // Unlike the shop platform's engine, which also takes its configuration, registers
            // itself and the type finder in the container and runs startup tasks, this one sets
            // the EF provider configuration and then runs only the registrars.
            System.Data.Entity.DbConfiguration.SetConfiguration(new Nop.Data.PostgreSqlDbConfiguration());
            var typeFinder = new AppDomainTypeFinder();
            var builder = new ContainerBuilder();
            var registrars = typeFinder.FindClassesOfType<IDependencyRegistrar>()
                .Select(t => (IDependencyRegistrar)Activator.CreateInstance(t))
                .OrderBy(r => r.Order);
            foreach (var registrar in registrars)
                registrar.Register(builder, typeFinder);
            Container = builder.Build();
        }

        public ILifetimeScope Scope
        {
            get { return HttpContext.Current?.Items[ScopeKey] as ILifetimeScope ?? Container; }
        }

        /// <summary>Starts the lifetime scope of the current request; the host disposes it when the request ends.</summary>
        public ILifetimeScope BeginRequestScope()
        {
            var scope = Container.BeginLifetimeScope();
            HttpContext.Current.Items[ScopeKey] = scope;
            return scope;
        }

        /// <summary>Ends the lifetime scope of the current request.</summary>
        public void EndRequestScope()
        {
            (HttpContext.Current?.Items[ScopeKey] as IDisposable)?.Dispose();
            HttpContext.Current?.Items.Remove(ScopeKey);
        }

        public T Resolve<T>()
        {
            return Scope.Resolve<T>();
        }

        public object Resolve(Type type)
        {
            return Scope.Resolve(type);
        }
    }

    public static class EngineContext
    {
        /// <summary>
        /// Stays null until Initialize runs, whereas the platform's Current initializes the engine
        /// on first access.
        /// </summary>
        public static NopEngine Current { get; private set; }

        /// <summary>
        /// Has no lock and no force-recreate option, unlike the platform's synchronized Initialize.
        /// </summary>
        public static NopEngine Initialize()
        {
            if (Current == null)
            {
                var engine = new NopEngine();
                engine.Initialize();
                Current = engine;
            }
            return Current;
        }
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(ContainerBuilder builder, ITypeFinder typeFinder);
        int Order { get; }
    }
}

namespace Nop.Core.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        void Install();
        void Uninstall();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual void Install()
        {
            PluginManager.MarkPluginAsInstalled(PluginDescriptor.SystemName, true);
        }

        public virtual void Uninstall()
        {
            PluginManager.MarkPluginAsInstalled(PluginDescriptor.SystemName, false);
        }
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FileName { get; set; }
        public Type PluginType { get; set; }
        /// <summary>
        /// Reads the installed-marks file on every access, where the platform's descriptor holds a
        /// flag that is set when plug-ins are loaded.
        /// </summary>
        public bool Installed { get { return PluginManager.IsInstalled(SystemName); } }
    }

    /// <summary>
    /// Reads the plug-ins' Description.txt files (in the application folder and under Plugins/) and keeps
    /// the installed marks in App_Data/InstalledPlugins.txt.
    /// </summary>
    public static class PluginManager
    {
        private static string InstalledFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "InstalledPlugins.txt"); }
        }

        private static List<string> ReadInstalled()
        {
            return File.Exists(InstalledFile) ? File.ReadAllLines(InstalledFile).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
        }

        public static bool IsInstalled(string systemName)
        {
            return ReadInstalled().Contains(systemName, StringComparer.OrdinalIgnoreCase);
        }

        public static void MarkPluginAsInstalled(string systemName, bool installed)
        {
            var names = ReadInstalled().Where(n => !n.Equals(systemName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (installed)
                names.Add(systemName);
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledFile));
            File.WriteAllLines(InstalledFile, names);
        }

        public static IList<PluginDescriptor> ReadDescriptors()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var files = new List<string>();
            if (File.Exists(Path.Combine(baseDir, "Description.txt")))
                files.Add(Path.Combine(baseDir, "Description.txt"));
            if (Directory.Exists(Path.Combine(baseDir, "Plugins")))
                files.AddRange(Directory.GetFiles(Path.Combine(baseDir, "Plugins"), "Description.txt", SearchOption.AllDirectories));

            var result = new List<PluginDescriptor>();
            foreach (var file in files)
            {
                var values = File.ReadAllLines(file).Where(l => l.Contains(':'))
                    .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
                // Only SystemName and FileName are read, and both must be present or the indexer
                // throws KeyNotFoundException; the plug-in's assembly must already be in the app
                // domain, since this stub loads none, unlike the platform, which loads plug-in
                // assemblies itself.
                var descriptor = new PluginDescriptor
                {
                    SystemName = values["SystemName"],
                    FileName = values["FileName"]
                };
                var assemblyName = Path.GetFileNameWithoutExtension(descriptor.FileName);
                var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assemblyName);
                descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                result.Add(descriptor);
            }
            return result;
        }
    }
}
