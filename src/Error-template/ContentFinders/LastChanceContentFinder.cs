/*
 * Acts as Umbraco's last-chance content finder for requests that routing could not match. When no
 * content was found, it looks under the request domain's root node for a child of the error-page
 * document type named "404" and serves that node. If there is no such child, no domain or no root
 * node, it transfers to the static ~/Errors/<node Id>/404.html with status 404 and returns false.
 * It reports success only when content ends up set on the request.
 */
using System.Linq;
using Umbraco.Web.Routing;
using Umbraco.Core.Models;
using Umbraco.Core;
using marathon.error.Services;

namespace marathon.error.ContentFinders
{
    public sealed class LastChanceContentFinder : IContentFinder
    {
        /// <summary>
        /// {0} is the Id of the domain map entry, so node 1050 gives ~/Errors/1050/404.html, the
        /// file written when a 404 error page under that root is published.
        /// </summary>
        static readonly string transferPath = "~/Errors/{0}/404.html";

        public bool TryFindContent(PublishedContentRequest contentRequest)
        {
            // Looked up before the checks because every fallback branch needs its Id.
            UmbracoDomainNode currentDomainMap = DomainMappingService.GetCurrentDomainNode();

            #region No Published Contented matched by structured domain key passed via URI from Umbraco
            if (contentRequest.PublishedContent == null)
            {
                //Look for custom 404 node via cache request - this can be repeated and it will leverage cache each time through
                IDomain currentDomain = contentRequest.UmbracoDomain;

                //Make sure we have a domain
                if (currentDomain != null && currentDomain.RootContentId != null)
                {
                    var thisDomainBaseNode = contentRequest.RoutingContext.UmbracoContext.ContentCache.GetById(currentDomain.RootContentId ?? 0);

                    if (thisDomainBaseNode != null)
                    {
                        //Configure route to a User created custom 404 error page on the current domain
                        var errorNode = thisDomainBaseNode.Children.FirstOrDefault(x => x.DocumentTypeAlias == DynamicErrorPageService._errorPageAlias && x.Name == "404");

                        if(errorNode != null)
                        {
                            contentRequest.PublishedContent = errorNode;
                        }
                        else 
                        { 
                            DomainMappingService.TransferToErrorPage(string.Format(transferPath, currentDomainMap.Id), 404);
                            return false;
                        }
                    }
                    else
                    {
                        DomainMappingService.TransferToErrorPage(string.Format(transferPath, currentDomainMap.Id), 404);
                        return false;
                    }
                    
                }
                else
                {
                    DomainMappingService.TransferToErrorPage(string.Format(transferPath, currentDomainMap.Id), 404);
                    return false;
                }
            }
            #endregion

            return contentRequest.PublishedContent != null;
        }
    }
}
