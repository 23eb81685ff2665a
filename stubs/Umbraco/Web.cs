// Umbraco 7 stand-in: the Umbraco.Web types that the site calls, the XML content cache and the module that routes requests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Web.Models;
using Umbraco.Web.Mvc;
using Umbraco.Web.Routing;

namespace Umbraco.Web
{
    public class UmbracoContext
    {
        /// <summary>
        /// One static context is shared by every request in this stub, unlike Umbraco, which
        /// creates an UmbracoContext per request.
        /// </summary>
        public static UmbracoContext Current { get; internal set; }

        public ContentCache ContentCache { get; internal set; }

        internal List<Domain> Domains = new List<Domain>();
    }

    // Umbraco's XML cache: an element with an id is a node, a child element without one is a property
    public class ContentCache
    {
        internal readonly List<IPublishedContent> Roots;

        public ContentCache(string file) { Roots = XmlPublishedContent.Nodes(XDocument.Load(file).Root); }

        public IPublishedContent GetById(int id) => Roots.Concat(Roots.SelectMany(x => x.Descendants())).FirstOrDefault(x => x.Id == id);
    }

    internal class XmlPublishedContent : IPublishedContent, IContent, IContentType
    {
        readonly XElement element;

        XmlPublishedContent(XElement element)
        {
            this.element = element;
            Children = Nodes(element);
        }

        internal static List<IPublishedContent> Nodes(XElement parent) =>
            parent.Elements().Where(x => x.Attribute("id") != null).Select(x => (IPublishedContent)new XmlPublishedContent(x)).ToList();

        public int Id => (int)element.Attribute("id");
        public string Name => (string)element.Attribute("nodeName");
        public string UrlName => (string)element.Attribute("urlName");
        public string Path => (string)element.Attribute("path");
        public string TemplateAlias => (string)element.Attribute("template");
        public string DocumentTypeAlias => element.Name.LocalName;
        public IEnumerable<IPublishedContent> Children { get; }
        public IContentType ContentType => this;
        string IContentType.Alias => DocumentTypeAlias;

        public IPublishedProperty GetProperty(string alias)
        {
            var property = element.Element(alias);
            // The value is always the element's raw text here, whereas Umbraco runs it through the
            // property value converters, so numbers, dates and booleans come back as strings.
            return property == null ? null : new PublishedProperty { Value = property.Value };
        }
    }

    internal class PublishedProperty : IPublishedProperty
    {
        public object Value { get; set; }
    }

    public static class PublishedContentExtensions
    {
        public static IEnumerable<IPublishedContent> Descendants(this IPublishedContent content) =>
            content.Children.SelectMany(x => new[] { x }.Concat(x.Descendants()));

        public static bool IsDescendantOrSelf(this IPublishedContent content, IPublishedContent other) =>
            ("," + content.Path + ",").Contains("," + other.Id + ",");
    }

    public class UmbracoHelper
    {
        readonly UmbracoContext context;

        public UmbracoHelper(UmbracoContext context) { this.context = context; }

        public IEnumerable<IPublishedContent> TypedContentAtRoot() => context.ContentCache.Roots;

        // http://<first domain of the node's root>/<urlName segments>/
        public string NiceUrlWithDomain(int id)
        {
            var ids = context.ContentCache.GetById(id).Path.Split(',').Skip(1).Select(int.Parse).ToList();
            var domain = context.Domains.First(x => x.RootContentId == ids[0]);
            return "http://" + domain.DomainName + "/" + string.Concat(ids.Skip(1).Select(x => context.ContentCache.GetById(x).UrlName + "/"));
        }
    }

    // Routes each request as Umbraco and IIS would; registered in web.config
    public class UmbracoModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostResolveRequestCache += (sender, e) => Route(application.Context);
        }

        static void Route(HttpContext context)
        {
            var path = context.Request.AppRelativeCurrentExecutionFilePath;
            var umbracoContext = UmbracoContext.Current;
            if (path.InvariantEquals("~/umbraco/publish"))
            {
                // The back office's "publish with subpages"
                var node = umbracoContext.ContentCache.GetById(int.Parse(context.Request.QueryString["id"]));
                ContentService.OnPublished(new[] { node }.Concat(node.Descendants()).Cast<IContent>());
                context.Response.Write("Published " + node.Id);
                context.ApplicationInstance.CompleteRequest();
                return;
            }
            if (Path.HasExtension(path))
            {
                // Left to the static handler; a missing file answers 404 without an exception, as IIS does
                if (!File.Exists(context.Server.MapPath(path)))
                {
                    context.Response.StatusCode = 404;
                    context.ApplicationInstance.CompleteRequest();
                }
                return;
            }

            var domain = umbracoContext.Domains.FirstOrDefault(x => x.DomainName.InvariantEquals(context.Request.Url.Authority));
            var content = domain == null ? umbracoContext.ContentCache.Roots.FirstOrDefault() : umbracoContext.ContentCache.GetById(domain.RootContentId.Value);
            foreach (var segment in path.Substring(2).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                content = content?.Children.FirstOrDefault(x => x.UrlName.InvariantEquals(segment));
            }
            var request = new PublishedContentRequest { PublishedContent = content, UmbracoDomain = domain, RoutingContext = new RoutingContext { UmbracoContext = umbracoContext } };
            if (content == null)
            {
                if (!ContentLastChanceFinderResolver.Current.Finder.TryFindContent(request))
                    return;
                context.Response.StatusCode = 404;
                content = request.PublishedContent;
            }

            var controllerType = UmbracoApplicationBase.SiteTypes.FirstOrDefault(x => x.IsSubclassOf(typeof(RenderMvcController)) && x.Name.InvariantEquals(content.DocumentTypeAlias + "Controller"));
            var controller = (RenderMvcController)Activator.CreateInstance(controllerType ?? typeof(RenderMvcController));
            var routeData = new RouteData();
            routeData.Values["controller"] = content.DocumentTypeAlias;
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), routeData, controller);
            controller.Index(new RenderModel(content, CultureInfo.CurrentCulture)).ExecuteResult(controller.ControllerContext);
            context.ApplicationInstance.CompleteRequest();
        }

        public void Dispose() { }
    }
}

namespace Umbraco.Web.Models
{
    public class RenderModel
    {
        public RenderModel(IPublishedContent content, CultureInfo culture)
        {
            Content = content;
            CurrentCulture = culture;
        }

        public IPublishedContent Content { get; }
        public CultureInfo CurrentCulture { get; }
    }
}

namespace Umbraco.Web.Mvc
{
    public class RenderMvcController : Controller
    {
        // Renders the view of the node's template
        public virtual ActionResult Index(RenderModel model) => View("~/Views/" + model.Content.TemplateAlias + ".cshtml", model);
    }
}

namespace Umbraco.Web.Routing
{
    public interface IContentFinder
    {
        bool TryFindContent(PublishedContentRequest contentRequest);
    }

    public class PublishedContentRequest
    {
        public IPublishedContent PublishedContent { get; set; }
        public IDomain UmbracoDomain { get; set; }
        public RoutingContext RoutingContext { get; set; }
    }

    public class RoutingContext
    {
        public UmbracoContext UmbracoContext { get; set; }
    }

    public class ContentLastChanceFinderResolver
    {
        public static ContentLastChanceFinderResolver Current { get; } = new ContentLastChanceFinderResolver();

        internal IContentFinder Finder { get; private set; }

        /// <summary>
        /// This stub accepts a finder at any time, while Umbraco's resolver only takes one before
        /// resolution is frozen at startup and throws afterwards.
        /// </summary>
        public void SetFinder(IContentFinder finder) { Finder = finder; }
    }
}
