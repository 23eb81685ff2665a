/*
 * Starts the site once through the repository's start script, publishes the two site roots 1050
 * and 1100, and waits until their generated error pages exist. The tests then read the generated
 * files and send HTTP requests on port 8080, sometimes with a Host header that differs from the
 * URL. Each test shares the one running site, so none of them may depend on another having run
 * first.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace marathon.error.Tests
{
    // Runs ./start on the sample data, publishes both sites and waits for their four static error pages
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// Four folders above the test build output, which is where the start script and src live.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly HttpClient Client = new HttpClient();
        readonly Process start;

        public Site()
        {
            // Removing both folders means any config or error page checked later was written by
            // this run.
            foreach (var folder in new[] { "Config", "Errors" })
            {
                if (Directory.Exists(SitePath(folder)))
                    Directory.Delete(SitePath(folder), true);
            }
            // A stale folder; J1 expects it gone, so starting or publishing the site must clear
            // out old error folders.
            Directory.CreateDirectory(SitePath("Errors/4242"));
            start = Process.Start(Path.Combine(Root, "start"));
            // nginx answers 502 until Mono listens
            Wait(() => { try { return Get("http://localhost:8080/").Result.Item1 != 502; } catch (AggregateException) { return false; } }, 600);
            // Publishing the two roots, the same ids J1 finds in the domain map, is what makes the
            // site render and save their error pages.
            Get("http://localhost:8080/umbraco/publish?id=1050").Wait();
            Get("http://localhost:8080/umbraco/publish?id=1100").Wait();
            // Wait gives up silently after 90 seconds; a timeout then shows up as failing file
            // reads in the tests.
            Wait(() => new[] { "1050/404", "1050/500", "1100/404", "1100/500" }.All(x => File.Exists(SitePath("Errors/" + x + ".html"))), 90);
        }

        public static string SitePath(string path) => Path.Combine(Root, "src/Error-template", path);

        public static string Read(string path) => File.ReadAllText(SitePath(path));

        public static async Task<(int, string)> Get(string url, string host = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Host = host;
            var response = await Client.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        static void Wait(Func<bool> done, int seconds)
        {
            // Checks at most seconds times, one second apart, and returns without reporting
            // whether done ever became true.
            for (var i = 0; i < seconds && !done(); i++)
                Thread.Sleep(1000);
        }

        /// <summary>
        /// Killing the whole tree also stops the servers the start script launched, not just the
        /// script.
        /// </summary>
        public void Dispose() => start.Kill(entireProcessTree: true);
    }

    /// <summary>
    /// The fixture is built once for this class and disposed after its last test.
    /// </summary>
    public class SiteTests : IClassFixture<Site>
    {
        [Fact]
        public void J1_MapsDomainRootsWithTheirHostsAndCultures()
        {
            var map = JsonDocument.Parse(Site.Read("Config/domains.config.js")).RootElement.EnumerateArray()
                .Select(x => x.GetProperty("Id") + ": " + string.Join(", ", x.GetProperty("Domains").EnumerateArray().Select(y => y.GetProperty("Host") + " " + y.GetProperty("Culture"))));
            Assert.Equal(new[] { "1050: localhost:8080 en-US, www.site-a.test:8080 en-US", "1100: 127.0.0.1:8080 da-DK" }, map);
            Assert.False(Directory.Exists(Site.SitePath("Errors/4242")));
        }

        [Fact]
        public void J2_J6_PublishingSavesTheRenderedErrorPages()
        {
            Assert.Contains("<title>404</title>", Site.Read("Errors/1050/404.html"));
            Assert.Contains("<h1>Site A: page not found</h1>", Site.Read("Errors/1050/404.html"));
            Assert.Contains("<h1>Site B: something went wrong</h1>", Site.Read("Errors/1100/500.html"));
        }

        [Fact]
        public async Task J3_PageNotFoundShowsTheNodeElseTheStaticPage()
        {
            var (status, body) = await Site.Get("http://localhost:8080/nope/");
            Assert.Equal(404, status);
            Assert.Contains("<h1>Site A: page not found</h1>", body);
            Assert.Equal((404, Site.Read("Errors/1100/404.html")), await Site.Get("http://127.0.0.1:8080/nope/"));
            // A host bound to no domain falls back to site A (1050), and its 404 is site A's
            // static page.
            Assert.Equal((404, Site.Read("Errors/1050/404.html")), await Site.Get("http://127.0.0.1:8080/nope/", "unknown.test:8080"));
        }

        [Fact]
        public async Task J4_MissingFileShowsTheDomainsStaticPage()
        {
            Assert.Equal((404, Site.Read("Errors/1100/404.html")), await Site.Get("http://127.0.0.1:8080/missing.png"));
            Assert.Equal((404, Site.Read("Errors/1050/404.html")), await Site.Get("http://127.0.0.1:8080/missing.png", "www.site-a.test:8080"));
        }

        [Fact]
        public async Task J5_UnhandledExceptionShowsTheStatic500Page()
        {
            // Site A's home page fails while rendering, so the saved 500 page must come back as
            // the body.
            Assert.Equal((500, Site.Read("Errors/1050/500.html")), await Site.Get("http://localhost:8080/"));
        }
    }
}
