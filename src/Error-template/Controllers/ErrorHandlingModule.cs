using System;
using System.Text.RegularExpressions;
using System.Web;
using marathon.error.Services;

namespace marathon.error
{
    /// <summary>
    /// Sends unhandled exceptions to the domain's static 500 page and static-file 404s to the
    /// domain's 404 page.
    /// </summary>
    public class ErrorHandlingModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.Error += Application_Error;
            context.EndRequest += Application_EndRequest;
        }

        //Handle 404 responses for content not found thru umbraco found thru publishedrequest
        private void Application_EndRequest(Object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            HttpContext context = app.Context;

            //If generated 404, send to html 404 file based on status code encoded filename (using DomainMapping dictionary/assumed map)
            var resourceRegex = new Regex(@"\.(jpg|jpeg|png|gif|doc|docx|pdf|js|css|xml|html|htm)$", RegexOptions.IgnoreCase);
            // Only file-like paths are handled here; extensionless content 404s go through
            // LastChanceContentFinder instead.
            if (resourceRegex.IsMatch(context.Request.AppRelativeCurrentExecutionFilePath) && context.Response.StatusCode == 404)
            {
                UmbracoDomainNode currentDomainMap = DomainMappingService.GetCurrentDomainNode(context);
                // E.g. domain node 1234 with status 404 gives "~/Errors/1234/404.html".
                string errorPageURL = string.Format("~/Errors/{0}/{1}.html", currentDomainMap.Id, context.Response.StatusCode);
                DomainMappingService.TransferToErrorPage(errorPageURL, context.Response.StatusCode, context);
            }
        }

        private void Application_Error(Object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            HttpContext context = app.Context;
            HttpResponse response = context.Response;
            HttpServerUtility server = context.Server;

            // The innermost exception, so the status description shows the root cause rather than
            // a wrapping exception.
            var exception = server.GetLastError().GetBaseException();

            #region inits
            UmbracoDomainNode[] allDomains = DomainMappingService.GetDomainMap();
            string currentDomain = context.Request.Url.Host.ToLower().Replace("www.", "");          //Don't !!! Add Reference : ", requestUri.Scheme + "://" or HTTPS matching doesn't work or matches bad domainroots !!! 
            string directory = DomainMappingService._errorPageDirectory;
            #endregion

            //Set a base response in case there is an ISSUE finding the error page
            response.StatusDescription = exception.Message;
            // Set before errorPageURL is built from it, so this handler always targets 500.html.
            response.StatusCode = 500;

            UmbracoDomainNode currentDomainMap = DomainMappingService.GetCurrentDomainNode(context);
            string errorPageURL = string.Format("~/Errors/{0}/{1}.html", currentDomainMap.Id, response.StatusCode);

            // Drops any output written before the exception so the error page is not appended to
            // it.
            response.Clear();

            #region Log Exception in Umbraco Log File
            // Logged before the transfer, because Server.Transfer ends the request and nothing
            // after it runs.
            Umbraco.Core.Logging.LogHelper.Error<ErrorHandlingModule>(server.GetLastError().Message, server.GetLastError());

            #endregion


            //Don't serve custom pages if Debugging is enabled.
            if (context.IsDebuggingEnabled)
            {
                // Sends the emptied response with status 500 and the exception message as its
                // description.
                response.ContentType = "text/html";
                response.Flush();
            }
            else
            {
                DomainMappingService.TransferToErrorPage(errorPageURL, response.StatusCode, context);
            }
        }

        public void Dispose() { }
    }
}
