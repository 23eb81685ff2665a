/*
 * Wires the error handling into Umbraco's lifecycle. At startup it builds the domain map once and
 * subscribes two publish handlers, one that generates static error pages and one that rebuilds the
 * map. Before startup it installs LastChanceContentFinder as the last-chance finder.
 */
using Umbraco.Core;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Publishing;
using Umbraco.Core.Services;
using Umbraco.Web;
using marathon.error.Services;

namespace marathon.error.UmbracoEventHandlers
{
    public class ApplicationStartedEventHandler : ApplicationEventHandler
    {
        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            UmbracoHelper helper = new UmbracoHelper(UmbracoContext.Current);
            // Handlers run in subscription order on each publish, so page generation starts before
            // the map is rebuilt; each event gets a fresh UmbracoHelper.
            ContentService.Published += (IPublishingStrategy sender, PublishEventArgs<IContent> e) => DynamicErrorPageService.ErrorPageHandler(sender, e, new UmbracoHelper(UmbracoContext.Current));
            ContentService.Published += (IPublishingStrategy sender, PublishEventArgs<IContent> e) => Map_Domains(sender, e, new UmbracoHelper(UmbracoContext.Current));

            Init(helper);
        }

        private void Init(UmbracoHelper helper)
        {
            DomainMappingService.AssignMappings(helper);
        }

        private void Map_Domains(IPublishingStrategy sender, PublishEventArgs<IContent> e, UmbracoHelper helper)
        {
            foreach (var item in e.PublishedEntities)
            {
                // The map is rebuilt once per published error page, so publishing two at once
                // rebuilds it twice; other content types do not trigger it.
                if (item.ContentType.Alias == DynamicErrorPageService._errorPageAlias)
                {
                    DomainMappingService.AssignMappings(helper);
                }
            }
        }
    }

    public class ApplicationStartingEventHandler : ApplicationEventHandler
    {
        protected override void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            //Conditionally hijacks all 404 errors occuring in Umbraco by replacing the default finder with LastChanceContentFinder
            Umbraco.Web.Routing.ContentLastChanceFinderResolver.Current.SetFinder(new ContentFinders.LastChanceContentFinder());
        }

    }

}
