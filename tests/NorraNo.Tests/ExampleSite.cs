/*
 * Starts the example site with its run script for the tests, then acts as a small browser client
 * for it. The constructor finds the solution root, starts the script with the site and FastCGI
 * ports, and polls the Orders list page until it answers 200. Get and PostBack both go through
 * Send, which returns the status and body even for error responses. PostBack rebuilds a page's
 * form from its HTML, and Name finds the posted name of an ASP.NET control from its id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace NorraNo.Tests
{
    // The example site started as the README says (example/run), on the port of the setting TEST_EXAMPLE_PORT (default 8280).
    public class ExampleSite : IDisposable
    {
        private readonly Process mProcess;
        /// <summary>
        /// Has no trailing slash: the paths appended to it start with '/'.
        /// </summary>
        public readonly string mUrl;

        public ExampleSite()
        {
            var port = Environment.GetEnvironmentVariable("TEST_EXAMPLE_PORT") ?? "8280";
            mUrl = "http://127.0.0.1:" + port;
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "NorraNo.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var start = new ProcessStartInfo("bash", Path.Combine(root, "example", "run")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["EXAMPLE_PORT"] = port;
            // The FastCGI port is the site port plus 1000, e.g. 8280 gives 9280.
            start.EnvironmentVariables["EXAMPLE_FASTCGI_PORT"] = (int.Parse(port) + 1000).ToString();
            mProcess = Process.Start(start);
            var watch = Stopwatch.StartNew();
            // While the server is not yet listening, Send returns status 0, so the loop keeps
            // polling every half second for up to 90 seconds.
            while (Get("/Lists/Orders/AllItems.aspx").status != 200)
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("The example site did not start.");
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM to the bash process rather than killing it outright, then waits at
            // most 10 seconds without checking that it exited.
            Process.Start("kill", "-TERM " + mProcess.Id).WaitForExit();
            mProcess.WaitForExit(10000);
        }

        public (int status, string html) Get(string path)
        {
            return Send(path, null);
        }

        // Posts the page's form back as a browser does: its hidden and filled inputs, then the given fields.
        public (int status, string html) PostBack(string path, string html, IDictionary<string, string> fields)
        {
            var values = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
            {
                // An input without a type is a text box, as in HTML.
                var type = Attribute(input.Value, "type") ?? "text";
                var name = Attribute(input.Value, "name");
                if (name == null || type == "submit" || type == "button" || type == "image") continue;
                // Unchecked boxes and radios are left out, as a browser leaves them out.
                if ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked")) continue;
                // A checked box without a value posts "on", the HTML default.
                values[name] = Attribute(input.Value, "value") ?? (type == "checkbox" || type == "radio" ? "on" : "");
            }
            foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // This only matches when selected comes before value in the option tag; otherwise
                // the select posts its first option's value.
                var selected = Regex.Match(select.Groups[2].Value, "<option[^>]*selected=\"selected\"[^>]*value=\"([^\"]*)\"");
                var first = Regex.Match(select.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
                if (selected.Success || first.Success) values[HttpUtility.HtmlDecode(select.Groups[1].Value)] = HttpUtility.HtmlDecode((selected.Success ? selected : first).Groups[1].Value);
            }
            foreach (Match textArea in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                values[HttpUtility.HtmlDecode(textArea.Groups[1].Value)] = HttpUtility.HtmlDecode(textArea.Groups[2].Value.TrimStart('\r', '\n'));
            // The given fields are applied last, so they override any value read from the page.
            foreach (var field in fields) values[field.Key] = field.Value;
            return Send(path, string.Join("&", values.Select(it => HttpUtility.UrlEncode(it.Key) + "=" + HttpUtility.UrlEncode(it.Value))));
        }

        // The name of the control whose id ends with the given id.
        public static string Name(string html, string id)
        {
            // The id is matched as a suffix because ASP.NET prefixes client ids with those of
            // their naming containers, e.g. ctl00_PlaceHolderMain_txtMaximumDays ends with
            // txtMaximumDays. The id goes into the pattern unescaped, and when no tag matches the
            // result is null.
            var input = Regex.Match(html, "<(input|select|textarea)[^>]*id=\"[^\"]*" + id + "\"[^>]*>");
            return HttpUtility.HtmlDecode(Attribute(input.Value, "name"));
        }

        private static string Attribute(string tag, string name)
        {
            // The leading whitespace keeps e.g. "name" from matching inside "data-name"; only
            // double-quoted values are found.
            var match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        private (int status, string html) Send(string path, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(mUrl + path);
            // Redirects are followed, so a list's folder URL gives the page of its default view.
            request.AllowAutoRedirect = true;
            request.Timeout = 60000;
            if (form != null)
            {
                request.Method = "POST";
                request.Referer = mUrl + path;
                request.ContentType = "application/x-www-form-urlencoded";
                var body = Encoding.UTF8.GetBytes(form);
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return ((int)response.StatusCode, reader.ReadToEnd());
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    return ((int)((HttpWebResponse)e.Response).StatusCode, reader.ReadToEnd());
            }
            catch (WebException)
            {
                // With no response at all, e.g. a refused connection, the status is 0.
                return (0, "");
            }
        }
    }

    /// <summary>
    /// One ExampleSite is created for all test classes in the ExampleSite collection and disposed
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("ExampleSite")]
    public class ExampleSiteCollection : ICollectionFixture<ExampleSite> { }
}
