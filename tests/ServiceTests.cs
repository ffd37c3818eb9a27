using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using MELNELIN.IDM.Business;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IDM.Tests
{
    /// <summary>
    /// Calls the running service over HTTP as a user would; run.sh starts it and the stand-ins first.
    /// Settings come from the service's App.config and the stand-ins' appsettings.json.
    /// </summary>
    public class ServiceTests
    {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        static readonly XDocument AppConfig = XDocument.Load(Path.Combine(Root, "IntegratedDocumentManagement", "App.config"));
        static readonly JObject StandIns = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "StandIns", "appsettings.json")));
        /// <summary>
        /// Redirects are not followed, so a short link's redirect response stays visible and its
        /// Location can be compared with the long URL.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        static readonly string Unique = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// TrimEnd matters because BaseDirectory ends in a separator:
        /// GetDirectoryName("/r/tests/bin/") would give "/r/tests/bin", the same folder, while
        /// "/r/tests/bin" gives "/r/tests"; with no BackEnd.slnx in any ancestor every test fails.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "BackEnd.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        /// <summary>
        /// First throws when App.config has no add element with that key.
        /// </summary>
        static string Setting(string key) => AppConfig.Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;

        static HttpResponseMessage Send(string operation, object body)
        {
            var url = Setting("ServiceBaseUrl") + "/" + operation;
            // A null body means a GET; any other body is serialized by Json.NET and POSTed as
            // JSON.
            return body == null ? Http.GetAsync(url).Result
                : Http.PostAsync(url, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
        }

        static JToken Call(string operation, object body)
        {
            var response = Send(operation, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A wrapped WCF reply is an object with exactly one member, the operation's result; Single
        /// fails otherwise, and the string it holds is itself JSON that callers parse again.
        /// </summary>
        static string Idm(string operation, object body) => (string)((JObject)Call("IdmJsonService.svc/" + operation, body)).Properties().Single().Value;

        [Fact]
        public void HtmlToPdfGivesAPdfPerPage()
        {
            var first = Call("DocumentConversion.svc/getPdfBytes", new { html = WebUtility.UrlEncode("<h1>Hello</h1>") })["getPdfBytesResult"].ToObject<byte[]>();
            var second = Call("DocumentConversion.svc/getPdfBytes", new { html = WebUtility.UrlEncode("<h1>Other</h1><p>page</p>") })["getPdfBytesResult"].ToObject<byte[]>();
            Assert.Equal("%PDF", Encoding.ASCII.GetString(first, 0, 4));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(second, 0, 4));
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void BothTokenOperationsGiveTokensTheDocumentServiceAccepts()
        {
            var post = Idm("getAccessToken", new { });
            var get = (string)Call("IdmJsonService.svc/getIDMAccessToken", null)["getIDMAccessTokenResult"];
            Assert.NotEqual(post, get);
            foreach (var token in new[] { post, get })
            {
                var request = new HttpRequestMessage(HttpMethod.Post, Setting("DocumentCount"))
                { Content = new StringContent("{\"queries\":{\"query\":[{\"entities\":\"none\"}]}}", Encoding.UTF8, "application/json") };
                request.Headers.Add("Authorization", "Bearer " + token);
                Assert.Equal(HttpStatusCode.OK, Http.SendAsync(request).Result.StatusCode);
            }
            var log = File.ReadAllText(Setting("LogPathNew"));
            Assert.Contains(" - Inside getAccessToken Method Start", log);
            Assert.Contains(" - Inside getAccessToken Method End", log);
        }

        /// <summary>
        /// Two AND-joined equality arguments: Batch must be this run's Unique and Number the given
        /// value, within entity Invoice.
        /// </summary>
        static string Query(string value) => new JObject { ["queries"] = new JObject { ["query"] = new JArray(new JObject {
            ["entities"] = "Invoice", ["useTextSearch"] = false,
            ["arguments"] = new JObject { ["argument"] = new JArray(new JObject { ["key"] = "Batch", ["operator"] = "=", ["value"] = Unique, ["logicalType"] = "AND" },
                new JObject { ["key"] = "Number", ["operator"] = "=", ["value"] = value, ["logicalType"] = "AND" }) } }) } }.ToString();

        [Fact]
        public void UploadedDocumentsAreFoundAndCountedByAttribute()
        {
            foreach (var number in new[] { "1", "2" })
            {
                var upload = new JObject { ["item"] = new JObject { ["entityName"] = "Invoice",
                    ["attrs"] = new JObject { ["attr"] = new JArray(new JObject { ["name"] = "Batch", ["value"] = Unique }, new JObject { ["name"] = "Number", ["value"] = number }) },
                    ["resrs"] = new JObject { ["res"] = new JArray(new JObject { ["filename"] = number + ".txt", ["base64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("invoice " + number)) }) } } };
                Assert.Equal(number + ".txt", (string)JObject.Parse(Idm("uploadDocument", new { documentJson = upload.ToString() }))["item"]["filename"]);
            }
            var found = JObject.Parse(Idm("searchDcument", new { searchQuery = Query("2") }))["items"];
            // Only the second upload has Number 2, so Query("2") gives one item and a count of
            // "1"; Query("3") below matches neither.
            Assert.Equal("1", (string)found["searchCount"]);
            Assert.Equal("2", (string)found["item"].Single()["attrs"]["attr"].Single(a => (string)a["name"] == "Number")["value"]);
            Assert.Equal("1", (string)JObject.Parse(Idm("getDocumentCount", new { searchQuery = Query("2") }))["items"]["searchCount"]);
            Assert.Empty(JObject.Parse(Idm("searchDcument", new { searchQuery = Query("3") }))["items"]["item"]);
            Assert.Equal("0", (string)JObject.Parse(Idm("getDocumentCount", new { searchQuery = Query("3") }))["items"]["searchCount"]);
            // An empty searchQuery is expected to surface as a fault, status 500, not as an empty
            // result.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("IdmJsonService.svc/searchDcument", new { searchQuery = "" }).StatusCode);
        }

        [Fact]
        public void MappingsReturnTheDealersRows()
        {
            // Rows for a second dealer code are inserted too, so Single fails if a lookup does not
            // filter by dealer.
            string dealer = "D" + Unique, other = "E" + Unique;
            using (var connection = new MySqlConnection((string)StandIns["MariaDb"]))
            {
                connection.Open();
                foreach (var code in new[] { dealer, other })
                {
                    var insert = new MySqlCommand("INSERT INTO IDMAttributeMapping VALUES ('S1', @dealer, 'P1', @type, 'V1');" +
                        "INSERT INTO IDMSearchQueryMapping VALUES ('ByVin', 'S1', @dealer, 'P1', @type, '!=', 'V2', 'OR')", connection);
                    insert.Parameters.AddWithValue("@dealer", code);
                    insert.Parameters.AddWithValue("@type", "Type" + code);
                    insert.ExecuteNonQuery();
                }
            }
            var attributes = Call("IdmJsonService.svc/getattrmapping", new { session = "S1", product = "P1", dealercode = dealer })["getAttributesMappingResult"];
            Assert.Equal(new[] { "Type" + dealer, "V1" }, new[] { "AttributeType", "AttributeValue" }.Select(field => (string)attributes.Single()[field]));
            var arguments = Call("IdmJsonService.svc/getsearchquerymapping", new { session = "S1", searchby = "ByVin", product = "P1", dealercode = dealer })["getSearchQueryMappingResult"];
            Assert.Equal(new[] { "Type" + dealer, "!=", "V2", "OR" }, new[] { "key", "operator", "value", "logicalType" }.Select(field => (string)arguments.Single()[field]));
            // An unknown dealer gives a null result rather than an empty list.
            Assert.Equal(JTokenType.Null, Call("IdmJsonService.svc/getattrmapping", new { session = "S1", product = "P1", dealercode = "unknown" })["getAttributesMappingResult"].Type);
            Assert.Equal(JTokenType.Null, Call("IdmJsonService.svc/getsearchquerymapping", new { session = "S1", searchby = "ByVin", product = "P1", dealercode = "unknown" })["getSearchQueryMappingResult"].Type);
            // A database error reaches the code as an SqlException, which it logs; the caller gets a fault.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("IdmJsonService.svc/getattrmapping", new { session = "S1", product = "P1", dealercode = new string('x', 60) }).StatusCode);
            // Relies on 60 characters being too long for the dealer column, so MariaDB refuses the
            // call with its "Data too long" error.
            Assert.Contains("Inside IdmManager.getAttributesMapping Method Exception - Data too long", File.ReadAllText(Setting("LogPathNew")));
        }

        /// <summary>
        /// Lines read "SMS &lt;sid&gt; to &lt;number&gt;: &lt;body&gt;"; the last match is taken
        /// and only the first ": " splits, so a body containing ": " stays whole.
        /// </summary>
        static string SentBody(string number, string text) =>
            File.ReadLines(Path.Combine(Root, ".run", "standins.log")).Last(l => l.Contains(" to " + number + ": " + text)).Split(new[] { ": " }, 2, StringSplitOptions.None)[1];

        [Fact]
        public void SendSmsSendsAShortLinkAndReportsEachNumber()
        {
            var longUrl = "http://example.org/Offer?id=" + Unique + "&page=Terms";
            var reply = Call("IdmJsonService.svc/sendSMS", new { smsbody = "Offer " + Unique, numbers = "+15550001111,not-a-number", url = longUrl });
            var statuses = reply["messageStatus"].ToDictionary(s => (string)s["receiverNumber"], s => (string)s["message"]);
            Assert.Equal("", statuses["+15550001111"]);
            Assert.Equal("The 'To' number not-a-number is not a valid phone number.", statuses["not-a-number"]);
            // The short link is the last space-separated word of the sent body; its redirect must
            // lead back to the long URL with its query intact.
            var link = SentBody("+15550001111", "Offer " + Unique).Split(' ').Last();
            Assert.Equal(longUrl, Http.GetAsync(link).Result.Headers.Location.ToString());

            Call("IdmJsonService.svc/sendSMS", new { smsbody = "Plain " + Unique, numbers = "+15550002222", url = "" });
            // With no url, the body is smsbody followed by one space and no link.
            Assert.Equal("Plain " + Unique + " ", SentBody("+15550002222", "Plain " + Unique));
        }

        [Fact]
        public void ShortUrlWithApiKeyShortensAndRefusesAWrongKey()
        {
            var api = (string)StandIns["Urls"] + "/urlshortener/v1/url";
            var shortner = new GoogleUrlShortner();
            var first = shortner.getShortUrlWithApi(api, (string)StandIns["ShortenerApiKey"], "http://example.org/a");
            var second = shortner.getShortUrlWithApi(api, (string)StandIns["ShortenerApiKey"], "http://example.org/b");
            Assert.Equal("http://example.org/a", Http.GetAsync(first).Result.Headers.Location.ToString());
            Assert.Equal("http://example.org/b", Http.GetAsync(second).Result.Headers.Location.ToString());
            var refused = Assert.Throws<WebException>(() => shortner.getShortUrlWithApi(api, "wrong", "http://example.org/a"));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);
        }
    }
}
