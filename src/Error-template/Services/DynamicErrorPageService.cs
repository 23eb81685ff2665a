/*
 * On publish, turns each published error-page document into a static HTML file under
 * ~/Errors/<root node Id>/<page name>.html, which the error routing then serves. For each page it
 * builds the page's absolute URL and makes sure the folder exists. It then starts a background
 * thread that waits, downloads the rendered page over HTTP and saves it as UTF-8.
 */
using System.Linq;
using System.IO;
using System.Threading;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Publishing;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Web;
using System.Text;
using System.Web;
using marathon.error.Model;

namespace marathon.error.Services
{
    public static class DynamicErrorPageService
    {
        public static readonly string _errorPageAlias = "errorPage";

        internal static void ErrorPageHandler(IPublishingStrategy sender, PublishEventArgs<IContent> e, UmbracoHelper umbracoHelper)
        {
            var publishedErrorPages = e.PublishedEntities.Where(c => c.ContentType.Alias.Equals(_errorPageAlias));

            foreach (var errorPage in publishedErrorPages)
            {
                //Make sure we're retrieving the URL as it will appear external when provided by the CMS (NOT: localhost)
                string currentDomain = System.Web.HttpContext.Current.Request.Url.Host.ToLower().Replace("www.", "");

                //Format URL for accessing custom generated page
                string url = umbracoHelper.NiceUrlWithDomain(errorPage.Id).Replace("localhost", currentDomain);
                // The page name becomes the file name, so a page named 404 yields 404.html, the
                // file the 404 fallbacks look for.
                var name = errorPage.Name;

                //Retrieve dictionary map of Structured Domains / Errors sub-directory must match (StructureID)
                UmbracoDomainNode[] allDomains = DomainMappingService.GetDomainMap();
                var directory = DomainMappingService._errorPageDirectory;
                // Umbraco content paths list Ids from the top, e.g. "-1,1050,1062", so index 1 is
                // the root node Id 1050 that names the folder.
                string domainRootId = errorPage.Path.Split(',')[1];

                var subD = Directory.CreateDirectory(directory + domainRootId);
                directory = subD.FullName;
                var file = Path.Combine(directory, string.Format("{0}.html", name));

                #region Save HTML File of URL requested via WebClient on separate Thread (running in the background)
                // The publish handler returns without waiting for the delay or the download;
                // failures are only logged.
                Thread t = new Thread(() =>
                {
                    LogHelper.Info(typeof(DynamicErrorPageService), string.Format("Attempting to generate the custom error page: {0}, from URL: {1}", file, url));

                    SaveCustomErrorPage(url, file);
                });
                t.Start();

                #endregion
            }


        }

        private static void SaveCustomErrorPage(string url, string file)
        {
            Thread.Sleep(15000);    

            try
            {
                using (var wc = new ErrorWebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    string response = wc.DownloadString(url);

                    // The false argument overwrites any previous file for this page.
                    using (StreamWriter outfile = new StreamWriter(file, false, Encoding.UTF8))
                    {
                        outfile.Write(response);
                        outfile.Close();
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.Error(typeof(DynamicErrorPageService), "An error has occurred during the IO operations on the custom error page: " + file + ex.Message, ex);
            }
        }
    }
}
