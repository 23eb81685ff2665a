/*
 * Builds the domain map that ties host names to content root nodes, and uses it to route error
 * responses. AssignMappings walks the published content tree and joins each node Id to the domain
 * rows read from the Umbraco database. It writes the nodes that have domains to
 * ~/Config/domains.config.js as JSON, then deletes error subdirectories whose names no longer
 * match a mapped Id. GetDomainMap rereads that file on each call, GetCurrentDomainNode matches the
 * request host against it, and TransferToErrorPage serves a static error file with the given
 * status. The JSON file is the state these calls share.
 */
using System.Collections.Generic;
using System.Configuration;
using Umbraco.Web;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System;
using Umbraco.Core;
using System.IO;
using Newtonsoft.Json;
using System.Web;

namespace marathon.error.Services
{
    public static class DomainMappingService
    {
        /// <summary>
        /// Uses the umbracoDbDSN app setting when present, otherwise the connection string of the
        /// same name.
        /// </summary>
        private static readonly string _umbracoDbConn = System.Web.Configuration.WebConfigurationManager.AppSettings["umbracoDbDSN"] != null ?
                                                        System.Web.Configuration.WebConfigurationManager.AppSettings["umbracoDbDSN"].ToString() :
                                                        System.Web.Configuration.WebConfigurationManager.ConnectionStrings["umbracoDbDSN"].ConnectionString;
        /// <summary>
        /// These initializers run when the class is first used and call HttpContext.Current, so
        /// that first use needs a current request context.
        /// </summary>
        private static readonly string _domainMappingFile = System.Web.HttpContext.Current.Server.MapPath("~/Config/domains.config.js");
        internal static readonly string _errorPageDirectory = System.Web.HttpContext.Current.Server.MapPath("~/Errors/");

        internal static void AssignMappings(UmbracoHelper Umbraco)
        {
            var allNodesAtRoot = Umbraco.TypedContentAtRoot().ToList();
            var allNodes = new List<IPublishedContent>();
            foreach (var node in allNodesAtRoot)
            {
                var currentConfigNode = node.Children.FirstOrDefault(x => x.DocumentTypeAlias == "configuration");
                var descendants = node.Descendants();
                if (currentConfigNode != null && descendants.Any())
                {
                    // The subtree under a root's configuration child, including that child, is
                    // filtered out; the root itself is still added below.
                    descendants = descendants.Where(x => x.IsDescendantOrSelf(currentConfigNode) == false);
                }
                allNodes.Add(node);
                allNodes.AddRange(descendants);
            }
            var storeAllNodes = allNodes.ToArray();

            IList<UmbracoDomainNode> domains = new List<UmbracoDomainNode>();
            DataTable domainsList = GetData();
            if (domainsList == null) return; //Keep the last map and error pages when the domains can't be read
            var enumRows = domainsList.AsEnumerable();

            for (int i = 0; i < storeAllNodes.Length; i++)
            {
                UmbracoDomainNode structuredDomain = new UmbracoDomainNode(storeAllNodes[i].Id);

                // Each node gets one entry holding every domain row whose domainRootStructureID
                // equals its Id, with the host lowercased; for example, node 1050 with rows
                // example.com and example.de becomes {Id:1050, Domains:[example.com, example.de]},
                // while nodes with no rows are not added.
                foreach (DataRow item in enumRows.Where(x => x.Field<int>("domainRootStructureID") == storeAllNodes[i].Id))
                {
                    structuredDomain.Domains.Add(new UmbracoDomain() { Host = item.Field<string>("domainName")?.ToLower(), Culture = item.Field<string>("languageISOCode") });
                }
                if (structuredDomain.Domains.Any()) domains.Add(structuredDomain);
            }

            // The map is written before cleaning, and cleaning compares directory names against
            // this same list.
            WriteDomainMap(domains);
            CleanErrorPages(domains);
        }

        /// <summary>
        /// Returns null instead of an empty table when the query throws, which lets AssignMappings
        /// tell a failed read from a site with no domains.
        /// </summary>
        private static DataTable GetData()
        {
            DataTable table = new DataTable();

            try
            {
                string query = "SELECT domainRootStructureID, domainName, languageISOCode FROM umbracoDomains ud JOIN umbracoLanguage ul ON ud.domainDefaultLanguage = ul.id WHERE ud.domainName NOT LIKE '*%[0-9]%'" +
                                "ORDER BY domainRootStructureID"; //Skip domains ending in default language numeric id without domain (e.g. 'domain.com/en') and ensure the key/value pairs are serialized in order from top to bottom for standard matching.
                using (SqlConnection conn = new SqlConnection(_umbracoDbConn))
                {
                    using (var cmd = new SqlCommand(query, conn)) //using 'using' because we don't want memory leaks and memory crashes
                    {
                        conn.Open();
                        table.Load(cmd.ExecuteReader());
                    }
                }
            }
            catch (Exception ex)
            {
                Umbraco.Core.Logging.LogHelper.Error(typeof(DomainMappingService), "Error retrieving domains for dynamic error pages :: GetData()", ex);
                return null;
            }

            return table;
        }

        public static UmbracoDomainNode GetCurrentDomainNode(HttpContext context = null)
        {
            context = (context == null) ? HttpContext.Current : context;

            string currentDomain = System.Web.HttpContext.Current.Request.Url.Host.ToLower().Replace("www.", "").Replace("http://", "").Replace("https://", ""); //Ensure we have just the domain with no www. or url schema
            UmbracoDomainNode[] domainMap = GetDomainMap();

            return domainMap.FirstOrDefault(x => x.Domains.Any(y => y.Host.InvariantEquals(currentDomain) || y.Host.Replace("www.", "").InvariantEquals(currentDomain) || y.Host.Replace("www.", "").Replace("http://", "").Replace("https://", "").Split(':', '/')[0].InvariantEquals(currentDomain))) ?? domainMap.First();
        }

        /// <summary>
        /// Sets the status and content type before Server.Transfer, which executes the given
        /// app-relative file in place of the current response.
        /// </summary>
        public static void TransferToErrorPage(string path, int statusCode, HttpContext context = null)
        {
            context = (context == null) ? HttpContext.Current : context;
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/html";
            context.Server.Transfer(path);
        }

        /// <summary>
        /// Reads and deserializes the JSON file on every call, with no caching; a missing file
        /// makes File.OpenText throw.
        /// </summary>
        public static UmbracoDomainNode[] GetDomainMap()
        {
            UmbracoDomainNode[] input = new UmbracoDomainNode[0];
            using (StreamReader file = File.OpenText(_domainMappingFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                input = (UmbracoDomainNode[])serializer.Deserialize(file, typeof(UmbracoDomainNode[]));
            }
            return input;
        }

        private static void CleanErrorPages(IEnumerable<UmbracoDomainNode> domains)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(DomainMappingService._errorPageDirectory);
                if (directory.Exists)
                {
                    var subDirectories = directory.GetDirectories();

                    // Subdirectories of ~/Errors are named by node Id, so a folder named 1050
                    // survives only while 1050 is in the map; the others are deleted with their
                    // contents. Failures are logged and swallowed.
                    for (int i = 0; i < subDirectories.Length; i++)
                    {
                        //Delete the Umbraco mapped page if the domain NO LONGER EXISTS 
                        if (!domains.Any(x => x.Id.ToString() == subDirectories[i].Name))
                        {
                            subDirectories[i].Delete(true);
                            LogHelper.Warn(typeof(DomainMappingService), string.Format("Subdirectory: {0} deleted - no domains found mapped", subDirectories[i].Name));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(typeof(DomainMappingService), "Error attempting to clean domain specific error directories :: CleanErrorPages()", ex);
            }
        }

        private static void WriteDomainMap(IEnumerable<UmbracoDomainNode> domains)
        {
            try
            {
                // FileMode.Create truncates any existing file, so it holds only the new map;
                // errors are logged, not thrown.
                using (FileStream fs = File.Open(_domainMappingFile, FileMode.Create))
                {
                    using (StreamWriter fsw = new StreamWriter(fs))
                    {
                        using (JsonWriter jw = new JsonTextWriter(fsw))
                        {
                            jw.Formatting = Formatting.Indented;

                            JsonSerializer serializer = new JsonSerializer();
                            serializer.Serialize(jw, domains.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(typeof(DomainMappingService), "Error writing domains to the domains.config.js file :: WriteDomainMap()", ex);
            }
        }
    }

}
