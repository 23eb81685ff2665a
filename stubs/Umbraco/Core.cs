// Umbraco 7 stand-in: the Umbraco.Core types that the site calls, and the application class that starts it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using Umbraco.Core.Models;
using Umbraco.Web;

namespace Umbraco.Core
{
    /// <summary>
    /// An empty class in this stub, unlike Umbraco's, which exposes the application's services and
    /// database context.
    /// </summary>
    public class ApplicationContext { }

    public abstract class ApplicationEventHandler
    {
        protected virtual void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext) { }
        protected virtual void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext) { }

        /// <summary>
        /// Passes null as the ApplicationContext, unlike Umbraco, which passes its running
        /// application context to ApplicationStarting and ApplicationStarted, so a handler here
        /// must not use that argument.
        /// </summary>
        internal void OnApplicationStarting(UmbracoApplicationBase umbracoApplication) => ApplicationStarting(umbracoApplication, null);
        internal void OnApplicationStarted(UmbracoApplicationBase umbracoApplication) => ApplicationStarted(umbracoApplication, null);
    }

    // The class Global.asax inherits: loads content and domains, then starts every ApplicationEventHandler of the site
    public class UmbracoApplicationBase : HttpApplication
    {
        // Types of the site's assemblies that reference this one (handlers and controllers)
        internal static List<Type> SiteTypes;

        protected void Application_Start(object sender, EventArgs e)
        {
            Directory.CreateDirectory(Server.MapPath("~/Config"));
            var context = new UmbracoContext { ContentCache = new ContentCache(Server.MapPath("~/App_Data/umbraco.config")) };
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["umbracoDbDSN"].ConnectionString))
            using (var command = new SqlCommand("SELECT domainName, domainRootStructureID FROM umbracoDomains", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.GetString(0).StartsWith("*"))
                            context.Domains.Add(new Domain { DomainName = reader.GetString(0), RootContentId = reader.GetInt32(1) });
                    }
                }
            }
            UmbracoContext.Current = context;

            var name = typeof(UmbracoApplicationBase).Assembly.GetName().Name;
            SiteTypes = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .Where(x => x.GetReferencedAssemblies().Any(y => y.Name == name))
                .SelectMany(x => x.GetTypes()).ToList();
            var handlers = SiteTypes.Where(x => x.IsSubclassOf(typeof(ApplicationEventHandler)) && !x.IsAbstract)
                .Select(x => (ApplicationEventHandler)Activator.CreateInstance(x)).ToList();
            handlers.ForEach(x => x.OnApplicationStarting(this));
            handlers.ForEach(x => x.OnApplicationStarted(this));
        }
    }

    public static class StringExtensions
    {
        public static bool InvariantEquals(this string text, string other) => string.Equals(text, other, StringComparison.InvariantCultureIgnoreCase);
    }
}

namespace Umbraco.Core.Events
{
    public delegate void TypedEventHandler<in TSender, in TEventArgs>(TSender sender, TEventArgs e);

    public class PublishEventArgs<TEntity> : EventArgs
    {
        public PublishEventArgs(IEnumerable<TEntity> publishedEntities) { PublishedEntities = publishedEntities; }

        public IEnumerable<TEntity> PublishedEntities { get; }
    }
}

namespace Umbraco.Core.Logging
{
    // Appends to ~/App_Data/Logs/UmbracoTraceLog.txt, from request and background threads alike
    public static class LogHelper
    {
        static readonly object fileLock = new object();

        public static void Error<T>(string message, Exception exception) => Error(typeof(T), message, exception);
        public static void Error(Type callingType, string message, Exception exception) => Write("ERROR", callingType, message + Environment.NewLine + exception);
        public static void Warn(Type callingType, string message) => Write("WARN", callingType, message);
        public static void Info(Type callingType, string message) => Write("INFO", callingType, message);

        static void Write(string level, Type callingType, string message)
        {
            var folder = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Logs");
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "UmbracoTraceLog.txt"), string.Format("{0:u} {1} {2} - {3}{4}", DateTime.Now, level, callingType.FullName, message, Environment.NewLine));
            }
        }
    }
}

namespace Umbraco.Core.Models
{
    public interface IPublishedContent
    {
        int Id { get; }
        string Name { get; }
        string UrlName { get; }
        string Path { get; }
        string TemplateAlias { get; }
        string DocumentTypeAlias { get; }
        IEnumerable<IPublishedContent> Children { get; }
        IPublishedProperty GetProperty(string alias);
    }

    public interface IPublishedProperty
    {
        object Value { get; }
    }

    public interface IContent
    {
        int Id { get; }
        string Name { get; }
        string Path { get; }
        IContentType ContentType { get; }
    }

    public interface IContentType
    {
        string Alias { get; }
    }

    public interface IDomain
    {
        int? RootContentId { get; }
    }

    public class Domain : IDomain
    {
        public string DomainName { get; set; }
        public int? RootContentId { get; set; }
    }
}

namespace Umbraco.Core.Publishing
{
    public interface IPublishingStrategy { }
}

namespace Umbraco.Core.Services
{
    using Umbraco.Core.Events;
    using Umbraco.Core.Publishing;

    public class ContentService
    {
        public static event TypedEventHandler<IPublishingStrategy, PublishEventArgs<IContent>> Published;

        /// <summary>
        /// Raised here with a null sender, whereas Umbraco passes its publishing strategy as the
        /// sender of Published.
        /// </summary>
        internal static void OnPublished(IEnumerable<IContent> entities) => Published?.Invoke(null, new PublishEventArgs<IContent>(entities));
    }
}
