// A working replacement for the Sylebex card gateway, written from the plug-in's callers alone: form POSTs
// signed with HMAC-SHA1 (the merchant's secret), JSON replies. Merchants, banks and BINs come from
// gateway.json beside it. Start: mono Sylebex.Gateway.exe PORT
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sylebex.Gateway
{
    public class Transaction
    {
        public string Id { get; set; }
        public string Merchant { get; set; }
        public decimal Total { get; set; }
        public decimal Refunded { get; set; }
        public bool Cancelled { get; set; }
        public bool Completed { get; set; }
        public NameValueCollection Request { get; set; }
        public JObject Bank { get; set; }
    }

    public class GatewayServer
    {
        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();
        private int _lastId;

        public GatewayServer(string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public Dictionary<string, Transaction> Transactions { get; } = new Dictionary<string, Transaction>();

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            string body, contentType = "application/json";
            try
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                var path = context.Request.Url.AbsolutePath.Trim('/');
                if (path.StartsWith("3d/"))
                {
                    contentType = "text/html";
                    body = Confirm3D(path.Substring(3), form["decision"] == "confirm");
                }
                else
                    body = Api(form).ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                body = Error("9999", ex.Message).ToString(Formatting.None);
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The signature: values of the keys sorted case-insensitively, each as its length then itself.</summary>
        public static string Hash(string secret, NameValueCollection data)
        {
            var text = new StringBuilder();
            foreach (var key in data.AllKeys.OrderBy(k => k.ToLower()))
                foreach (var value in data.GetValues(key).Where(v => !string.IsNullOrEmpty(v)))
                    text.Append(value.Length).Append(value);
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLower();
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["status"] = 0, ["ErrorCode"] = code, ["ErrorMSG"] = message };
        }

        private string Secret(string merchant)
        {
            return (string)_data["merchants"].FirstOrDefault(m => (string)m["key"] == merchant)?["secret"];
        }

        private JObject Api(NameValueCollection form)
        {
            var secret = Secret(form["merchant"]);
            if (secret == null)
                return Error("1001", "Unknown merchant");
            var signed = new NameValueCollection(form);
            signed.Remove("hash");
            if (!string.Equals(Hash(secret, signed), form["hash"], StringComparison.OrdinalIgnoreCase))
                return Error("1002", "Hash mismatch");

            switch (form["type"])
            {
                case "Get":
                    return string.IsNullOrEmpty(form["bin"]) ? AllBanks() : CardInfo(form["bin"]);
                case "Sale":
                    return Sale(form);
                case "Return":
                    return Refund(form);
                case "Cancel":
                    return Cancel(form);
                default:
                    return Error("1003", "Unknown type");
            }
        }

        private JObject BinOf(string number)
        {
            var bin = number == null || number.Length < 6 ? null : number.Substring(0, 6);
            return (JObject)_data["bins"].FirstOrDefault(b => (string)b["bin"] == bin);
        }

        private JObject BankOf(JObject bin)
        {
            return (JObject)_data["banks"].First(b => (string)b["bank"] == (string)bin["bank"]);
        }

        private JObject CardInfo(string bin)
        {
            var card = BinOf(bin);
            if (card == null)
                return Error("2001", "Unknown BIN");
            return new JObject
            {
                ["status"] = 1,
                ["card"] = new JObject { ["brand"] = card["brand"], ["bank_id"] = card["bank"], ["issuer"] = card["issuer"], ["type"] = card["type"] },
                ["data"] = new JArray(new JObject { ["installments"] = BankOf(card)["installments"] })
            };
        }

        private JObject AllBanks()
        {
            return new JObject { ["status"] = 1, ["data"] = _data["banks"] };
        }

        private static bool Luhn(string number)
        {
            if (string.IsNullOrEmpty(number) || number.Length < 12 || !number.All(char.IsDigit))
                return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1 && (digit *= 2) > 9)
                    digit -= 9;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        private JObject Sale(NameValueCollection form)
        {
            var card = BinOf(form["cc_number"]);
            if (!Luhn(form["cc_number"]) || card == null)
                return Error("2002", "Invalid card number");
            if (!int.TryParse(form["cc_month"], out var month) || !int.TryParse(form["cc_year"], out var year) || month < 1 || month > 12
                || new DateTime(year, month, 1).AddMonths(1) <= DateTime.Today)
                return Error("2003", "Card expired");
            if (form["cc_cvc"] == null || !System.Text.RegularExpressions.Regex.IsMatch(form["cc_cvc"], "^[0-9]{3,4}$"))
                return Error("2004", "Invalid CVC");
            if (!decimal.TryParse(form["total"], NumberStyles.Number, CultureInfo.InvariantCulture, out var total) || total <= 0)
                return Error("2005", "Invalid total");
            var bank = BankOf(card);
            if (!bank["installments"].Any(i => (string)i["count"] == form["installments"]))
                return Error("2006", "Installment not offered");

            var transaction = new Transaction { Id = NewId(), Merchant = form["merchant"], Total = total, Request = form, Bank = bank };
            lock (Transactions)
                Transactions[transaction.Id] = transaction;

            if (form["use3d"] == "1")
            {
                if (string.IsNullOrEmpty(form["return_url"]))
                    return Error("2007", "Missing return_url");
                return new JObject { ["status"] = 1, ["transaction_id"] = transaction.Id, ["html"] = VerificationPage(transaction) };
            }
            transaction.Completed = true;
            var reply = SaleFields(transaction, true, null);
            reply["time"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            return reply;
        }

        private JObject SaleFields(Transaction transaction, bool success, string error)
        {
            var total = transaction.Total.ToString("0.00", CultureInfo.InvariantCulture);
            return new JObject
            {
                ["type"] = "Sale",
                ["status"] = success ? 1 : 0,
                ["ErrorMSG"] = error ?? "",
                ["ErrorCode"] = success ? "" : "3001",
                ["transaction_id"] = transaction.Id,
                ["total"] = total,
                ["original_total"] = total,
                ["currency"] = transaction.Request["currency"],
                ["original_currency"] = transaction.Request["currency"],
                ["conversion_rate"] = "1",
                ["bank_id"] = transaction.Bank["bank"],
                ["installments"] = transaction.Request["installments"],
                ["passive_data"] = transaction.Request["passive_data"]
            };
        }

        private string VerificationPage(Transaction transaction)
        {
            var action = HttpUtility.HtmlAttributeEncode(Url + "3d/" + transaction.Id);
            return "<html><body><h1>" + HttpUtility.HtmlEncode((string)transaction.Bank["bank"]) + " verification</h1>"
                + "<p>Total: " + transaction.Total.ToString("0.00", CultureInfo.InvariantCulture) + "</p>"
                + "<form method=\"post\" action=\"" + action + "\">"
                + "<button name=\"decision\" value=\"confirm\">Confirm</button> <button name=\"decision\" value=\"decline\">Decline</button>"
                + "</form></body></html>";
        }

        /// <summary>Completes (or declines) a 3-D Secure sale and posts its result, signed, to the shop's return_url.</summary>
        private string Confirm3D(string id, bool confirmed)
        {
            Transaction transaction;
            lock (Transactions)
                Transactions.TryGetValue(id, out transaction);
            if (transaction == null || transaction.Completed || transaction.Cancelled)
                return "<html><body>Unknown or finished transaction</body></html>";
            transaction.Completed = confirmed;
            transaction.Cancelled = !confirmed;

            var fields = new NameValueCollection();
            foreach (var field in SaleFields(transaction, confirmed, confirmed ? null : "Declined by the card holder").Properties())
                fields.Add(field.Name, (string)field.Value);
            fields.Add("hash", Hash(Secret(transaction.Merchant), fields));

            var page = new StringBuilder("<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"")
                .Append(HttpUtility.HtmlAttributeEncode(transaction.Request["return_url"])).Append("\">");
            foreach (var key in fields.AllKeys)
                page.Append("<input type=\"hidden\" name=\"").Append(key).Append("\" value=\"").Append(HttpUtility.HtmlAttributeEncode(fields[key])).Append("\" />");
            return page.Append("<noscript><button>Continue</button></noscript></form></body></html>").ToString();
        }

        private Transaction Find(NameValueCollection form)
        {
            lock (Transactions)
                return Transactions.TryGetValue(form["transaction_id"] ?? "", out var transaction) && transaction.Merchant == form["merchant"] && transaction.Completed
                    ? transaction : null;
        }

        private JObject Refund(NameValueCollection form)
        {
            var transaction = Find(form);
            if (transaction == null)
                return Error("4001", "Unknown transaction");
            if (!decimal.TryParse(form["total"], NumberStyles.Number, CultureInfo.InvariantCulture, out var total) || total <= 0
                || total > transaction.Total - transaction.Refunded || transaction.Cancelled)
                return Error("4002", "Invalid refund amount");
            transaction.Refunded += total;
            return new JObject { ["status"] = 1, ["transaction_id"] = NewId(), ["total"] = form["total"] };
        }

        private JObject Cancel(NameValueCollection form)
        {
            var transaction = Find(form);
            if (transaction == null || transaction.Cancelled)
                return Error("5001", "Unknown or cancelled transaction");
            transaction.Cancelled = true;
            return new JObject { ["status"] = 1, ["transaction_id"] = transaction.Id };
        }

        private string NewId()
        {
            return "TX" + Interlocked.Increment(ref _lastId).ToString("D8");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var server = new GatewayServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.json"));
            server.Start(port);
            Console.WriteLine("Sylebex gateway replacement listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
