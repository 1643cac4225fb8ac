/*
 * Runs the example shop as separate processes and drives the plug-in's admin, checkout and 3-D
 * Secure pages over HTTP. ExampleShop walks up from the test binaries to find example/start.sh,
 * reads the database connection string from the shop's settings file, starts the processes on free
 * ports and stops them on Dispose. xUnit shares one ExampleShop across all tests of ExampleTests.
 * Each test sets the plug-in up through the admin form, places orders with a cookie-keeping client
 * and follows redirects by hand. One test also reads the payment record straight from PostgreSQL
 * through Npgsql.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

namespace Sylebex.Plugin.Payment.Tests
{
    /// <summary>The example shop, started by its start command (nginx, fastcgi-mono-server4, the gateway replacement).</summary>
    public sealed class ExampleShop : IDisposable
    {
        private readonly string _startScript;

        public ExampleShop()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders from the test binary folder until one holds example/start.sh.
            while (!File.Exists(Path.Combine(dir.FullName, "example", "start.sh")))
                dir = dir.Parent;
            _startScript = Path.Combine(dir.FullName, "example", "start.sh");
            // Keeps the text after the DataConnectionString: prefix on the one line that starts
            // with it; Single throws if that line is missing or appears twice.
            ConnectionString = File.ReadAllLines(Path.Combine(dir.FullName, "example", "App_Data", "Settings.txt"))
                .Single(l => l.StartsWith("DataConnectionString:")).Substring("DataConnectionString:".Length).Trim();

            // The shop, the gateway replacement and FastCGI.
            var port = Shop.FreePort(3);
            // Only the base port goes to the script, and the gateway's address is derived from it:
            // a base of 8000 puts the shop at 8000 and the gateway at 8001.
            Url = "http://127.0.0.1:" + port + "/";
            GatewayUrl = "http://127.0.0.1:" + (port + 1) + "/";
            Run(port.ToString());
        }

        public string Url { get; }
        public string GatewayUrl { get; }
        public string ConnectionString { get; }

        private void Run(string argument)
        {
            // The script path is quoted so that a folder name containing spaces still reaches bash
            // as one argument; the argument is either the base port or stop.
            var start = new ProcessStartInfo("bash", "\"" + _startScript + "\" " + argument) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            using (var process = Process.Start(start))
            {
                // All output is read before WaitForExit so that a full output pipe cannot stall
                // the script while the test waits; on a non-zero exit code that output goes into
                // the exception message.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("example/start.sh " + argument + " failed: " + output);
            }
        }

        /// <summary>
        /// xUnit calls this once, after every test of the class has run, to stop what the
        /// constructor started.
        /// </summary>
        public void Dispose()
        {
            Run("stop");
        }
    }

    /// <summary>The plug-in's pages as the shop's users reach them, over HTTP.</summary>
    public class ExampleTests : IClassFixture<ExampleShop>
    {
        private readonly ExampleShop _shop;
        private readonly HttpClient _client;

        public ExampleTests(ExampleShop shop)
        {
            // These tests reach the shop only over HTTP, so any ambient HttpContext left on this
            // thread is cleared.
            System.Web.HttpContext.Current = null;
            _shop = shop;
            // Redirects are not followed so that tests can check 302 statuses and Location
            // headers. The cookie container keeps the shop's session, so the checkout, the admin
            // store scope and the order carry across requests. xUnit builds the class anew for
            // each test, so each test gets a fresh client and a fresh session.
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(shop.Url) };
        }

        private string Get(string path)
        {
            // Blocks on the async call; GetStringAsync throws for a status that is not a success.
            return _client.GetStringAsync(path).Result;
        }

        private HttpResponseMessage Post(string url, IDictionary<string, string> form)
        {
            return _client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
        }

        private string Configure(bool force3D = true, bool use7Spikes = false, string endpoint = null, bool endpointForStore = false)
        {
            // Posts the whole admin form with fixed credentials. The endpoint defaults to the
            // gateway replacement, and each bool is sent as True or False through ToString. The
            // page the shop sends back is returned so that callers can look for notices or errors.
            var form = new Dictionary<string, string>
            {
                ["ApiUsername"] = "demo-merchant", ["ApiPassword"] = "demo-secret", ["ApiEndpoint"] = endpoint ?? _shop.GatewayUrl,
                ["EnableInstallment"] = "true", ["Force3DSecure"] = force3D.ToString(), ["Use7SpikesIntegration"] = use7Spikes.ToString(),
                ["ApiEndpoint_OverrideForStore"] = endpointForStore.ToString()
            };
            return Post("Admin/Configure", form).Content.ReadAsStringAsync().Result;
        }

        private static Dictionary<string, string> Fields(string html)
        {
            // Collects every attribute pair written as name then value, HTML-decoding the values;
            // ToDictionary throws if a name repeats.
            return Regex.Matches(html, "name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        }

        /// <summary>Places an order with the test card; the reply to the checkout's POST.</summary>
        private HttpResponseMessage PlaceOrder()
        {
            // Opens the checkout page with a GET before posting the card form, as a browser would.
            Get("checkout");
            // ExpireYear is always next year, so the test card never counts as expired.
            return Post("checkout", new Dictionary<string, string>
            {
                ["CardholderName"] = "Ada Lovelace", ["CardNumber"] = "4111111111111111", ["ExpireMonth"] = "12",
                ["ExpireYear"] = (DateTime.Now.Year + 1).ToString(), ["CardCode"] = "123", ["Installment"] = "3", ["Bank"] = "Bank A", ["GateWay"] = "bank-a"
            });
        }

        /// <summary>Through the bank's page of a 3-D Secure checkout: the fields that the gateway posts back to the shop.</summary>
        private Dictionary<string, string> Verify3D(string decision = "confirm")
        {
            var placed = PlaceOrder();
            // A 3-D Secure checkout does not finish the order; it answers 302 to the SecureRequest
            // page.
            Assert.Equal(HttpStatusCode.Found, placed.StatusCode);
            Assert.EndsWith("/Sylebex/SecureRequest", placed.Headers.Location.ToString());
            var bankPage = Get("Sylebex/SecureRequest");
            // Takes the first form action on the bank page, which must point at the gateway
            // replacement.
            var confirmUrl = Regex.Match(bankPage, "action=\"([^\"]+)\"").Groups[1].Value;
            Assert.StartsWith(_shop.GatewayUrl, confirmUrl);
            // A separate client without the shop's cookies posts the decision, in place of the
            // browser at the bank. The page that comes back holds a form posting to the shop's
            // SecureResponse, and its fields are returned for the caller to post.
            var returnPage = new HttpClient().PostAsync(confirmUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["decision"] = decision })).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("action=\"" + _shop.Url + "Sylebex/SecureResponse\"", returnPage);
            return Fields(returnPage);
        }

        [Fact]
        public void AdminConfiguration_ShowsTheForm_SavesItWithANotice_AndShowsAnInvalidFormAgain()
        {
            var page = Get("Admin/Configure");
            Assert.Contains("name=\"ApiEndpoint\"", page);
            Assert.Contains("id=\"server-ip\"", page);

            // The query string makes the saved endpoint distinguishable from the default one.
            var saved = Configure(endpoint: _shop.GatewayUrl + "?saved");
            Assert.Contains("<p class=\"notice\">The settings are saved.</p>", saved);
            Assert.Contains("value=\"" + _shop.GatewayUrl + "?saved\"", Get("Admin/Configure"));

            // An empty endpoint fails validation: the form comes back with errors and no notice,
            // and the stored value is left unchanged.
            var invalid = Configure(endpoint: "");
            Assert.Contains("validation-summary-errors", invalid);
            Assert.DoesNotContain("class=\"notice\"", invalid);
            Assert.Contains("value=\"" + _shop.GatewayUrl + "?saved\"", Get("Admin/Configure"));
            // Puts the default configuration back for the tests that follow.
            Configure();
        }

        [Fact]
        public void AdminConfiguration_ForOneStore_KeepsItsOwnEndpointWhileItsBoxIsTicked()
        {
            // Gives the checked state of the per-store override box, or null when the page shows
            // no such box.
            bool? Ticked(string page)
            {
                var box = Regex.Match(page, "<input [^>]*id=\"ApiEndpoint_OverrideForStore\"[^>]*>");
                return box.Success ? box.Value.Contains("checked") : (bool?)null;
            }

            Configure();
            // Switches the admin session to store 2; the finally block switches back to all stores
            // (0) even if an assertion fails.
            Post("Admin/StoreScope", new Dictionary<string, string> { ["storeId"] = "2" });
            try
            {
                Assert.Equal(false, Ticked(Get("Admin/Configure")));
                Configure(endpoint: _shop.GatewayUrl + "?store2", endpointForStore: true);
                var ownValue = Get("Admin/Configure");
                Assert.Contains("value=\"" + _shop.GatewayUrl + "?store2\"", ownValue);
                Assert.Equal(true, Ticked(ownValue));

                Post("Admin/StoreScope", new Dictionary<string, string> { ["storeId"] = "0" });
                var allStores = Get("Admin/Configure");
                // At the all-stores scope the shared default endpoint shows and there is no
                // override box.
                Assert.Contains("value=\"" + _shop.GatewayUrl + "\"", allStores);
                Assert.Null(Ticked(allStores));

                Post("Admin/StoreScope", new Dictionary<string, string> { ["storeId"] = "2" });
                // Saving with the box left unticked drops the store's own value, so the shared
                // endpoint shows again even though a different value was posted.
                Configure(endpoint: _shop.GatewayUrl + "?store2");
                var shared = Get("Admin/Configure");
                Assert.Contains("value=\"" + _shop.GatewayUrl + "\"", shared);
                Assert.Equal(false, Ticked(shared));
            }
            finally
            {
                Post("Admin/StoreScope", new Dictionary<string, string> { ["storeId"] = "0" });
            }
        }

        [Fact]
        public void Checkout_ShowsTheCardFormWithItsExpiryLists()
        {
            var page = Get("checkout");
            Assert.Contains("name=\"CardNumber\"", page);
            Assert.Contains("name=\"CardCode\"", page);
            // Singleline lets .*? run across lines up to the first closing select; the month list
            // must hold 12 options and the year list 15.
            Assert.Equal(12, Regex.Matches(Regex.Match(page, "<select id=\"ExpireMonth\".*?</select>", RegexOptions.Singleline).Value, "<option").Count);
            Assert.Equal(15, Regex.Matches(Regex.Match(page, "<select id=\"ExpireYear\".*?</select>", RegexOptions.Singleline).Value, "<option").Count);
        }

        [Fact]
        public void SecurePayment_ConfirmedAtTheBank_EndsAuthorizedWithA3DRecord()
        {
            Configure();
            var fields = Verify3D();
            // The fields from the bank are posted back with the shop's cookies, which completes
            // the order.
            var completed = Post("Sylebex/SecureResponse", fields);
            Assert.Equal(HttpStatusCode.Found, completed.StatusCode);
            // The page that the redirect leads to shows the payment status.
            Assert.Contains("<span id=\"payment-status\">Authorized</span>", Get(completed.Headers.Location.ToString()));

            using (var connection = new NpgsqlConnection(_shop.ConnectionString))
            using (var command = new NpgsqlCommand("SELECT \"Is3D\" FROM \"Sylebex_PaymentInfo\" WHERE \"Transaction\" = @transaction", connection))
            {
                connection.Open();
                // The gateway's transaction_id is the key of the stored record, whose Is3D column
                // must be true.
                command.Parameters.AddWithValue("transaction", fields["transaction_id"]);
                Assert.Equal(true, command.ExecuteScalar());
            }
        }

        [Fact]
        public void SecurePayment_WithATamperedHash_BackToCheckoutWithTheErrorAndTheOrderNotAuthorized()
        {
            Configure();
            var fields = Verify3D();
            // Replaces the posted hash, so the hash check on the shop's side must fail.
            fields["hash"] = new string('0', 40);
            var refused = Post("Sylebex/SecureResponse", fields);
            Assert.Equal("/checkout", refused.Headers.Location.ToString());
            Assert.Contains("Sorry, we can not complete your request. Please try again.", Get("checkout"));
            // Finds the admin order row whose data-guid equals the posted passive_data; the
            // payment is still Pending.
            var order = Regex.Match(Get("Admin/Orders"), "<tr data-guid=\"" + fields["passive_data"] + "\">.*?</tr>").Value;
            Assert.Contains("<td class=\"payment-status\">Pending</td>", order);
        }

        [Fact]
        public void SecurePayment_DeclinedAtTheBank_CancelsTheOrderAndGoesBackToCheckout()
        {
            Configure();
            var fields = Verify3D("decline");
            // A decline at the bank comes back with status 0.
            Assert.Equal("0", fields["status"]);
            Assert.Equal("/checkout", Post("Sylebex/SecureResponse", fields).Headers.Location.ToString());
            var order = Regex.Match(Get("Admin/Orders"), "<tr data-guid=\"" + fields["passive_data"] + "\">.*?</tr>").Value;
            Assert.Contains("<td class=\"order-status\">Cancelled</td>", order);
            Assert.Contains("Sorry, we can not complete your request. Please try again.", Get("checkout"));
        }

        [Fact]
        public void SecurePayment_WithOnePageCheckout_AnswersJsonWithTheRedirect()
        {
            // Turns on one-page checkout; the finally block turns it off again and restores the
            // default configuration.
            Post("Admin/OrderSettings", new Dictionary<string, string> { ["onePageCheckoutEnabled"] = "true" });
            try
            {
                Configure();
                // With one-page checkout the order POST answers JSON holding the redirect instead
                // of a 302.
                Assert.Equal("{\"redirecturl\":\"" + _shop.Url + "Sylebex/SecureRequest\"}", PlaceOrder().Content.ReadAsStringAsync().Result);
                Configure(use7Spikes: true);
                // With the 7Spikes integration on, the JSON also carries error:true next to the
                // same redirect.
                Assert.Equal("{\"error\":true,\"redirecturl\":\"" + _shop.Url + "Sylebex/SecureRequest\"}", PlaceOrder().Content.ReadAsStringAsync().Result);
            }
            finally
            {
                // An empty form sends no value for the setting, which switches one-page checkout
                // off again.
                Post("Admin/OrderSettings", new Dictionary<string, string>());
                Configure();
            }
        }

        [Fact]
        public void OrderFail_ShowsTheFailMessage()
        {
            // The whole body of the fail page must equal this text exactly.
            Assert.Equal("We are sorry, your order is canceled because the payment is not succeded", Get("Sylebex/Order/Fail"));
        }
    }
}
