// A stand-in for the remote gateway, which can't be had here: an HTTP server on 127.0.0.1 that takes
// the program's {"required":[{"destination": ..., "token": ...}]} posts. It hands out the products
// of a catalog file (destination rxpipcatalog) and appends the items of each upload to
// <output folder>/<destination>.json, one upload's items array a line, answering {"data", "returnCode",
// "returnMessage"}.
// Start: dotnet run --project stubs/Gateway -- <token> <catalog file> <output folder> [port, default 5080]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GatewayStub
{
    public static class Program
    {
        static readonly string[] Uploads = { "stockonhand", "pharmacystock", "stockadjustment", "stockdispensed", "stockissue",
            "stockrequisition", "stockreturn", "purchaseorder", "goodsreceipt", "internetstatus", "patientvisit" };

        public static void Main(string[] args)
        {
            string token = args[0], catalog = args[1], output = args[2];
            int port = args.Length > 3 ? int.Parse(args[3]) : 5080;
            Directory.CreateDirectory(output);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Gateway stand-in on http://127.0.0.1:{port}/, catalog {catalog}, uploads to {output}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (data, code, message) = Read(body, token, catalog, output);
                Console.WriteLine($"{code}: {message}");
                byte[] reply = Encoding.UTF8.GetBytes(new JsonObject { ["data"] = data, ["returnCode"] = code, ["returnMessage"] = message }.ToJsonString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(reply);
                context.Response.Close();
            }
        }

        static (string, string, string) Read(string body, string token, string catalog, string output)
        {
            try
            {
                return Answer(JsonNode.Parse(body)?["required"]?[0], token, catalog, output);
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
            {
                return (null, "400", "The body can't be read: " + e.Message);
            }
        }

        static (string, string, string) Answer(JsonNode request, string token, string catalog, string output)
        {
            if (request is not JsonObject)
            {
                return (null, "400", "The body has no required[0] object");
            }
            string destination = (string)request["destination"];
            if ((string)request["token"] != token)
            {
                return ("Endpoint Access Denied", "401", "The token is not valid");
            }
            if (destination == "rxpipcatalog")
            {
                string since = (string)request["lst_chg_date"];
                var products = JsonNode.Parse(File.ReadAllText(catalog)).AsArray().Where(product => string.IsNullOrEmpty(since)
                    || DateTime.Parse((string)product["LastChgDateTime"]).Date >= DateTime.Parse(since).Date);
                var changed = new JsonArray(products.Select(product => product.DeepClone()).ToArray());
                return (changed.ToJsonString(), "200", changed.Count + " products");
            }
            if (Uploads.Contains(destination))
            {
                if (request["items"] is not JsonArray items)
                {
                    return (null, "400", "The request has no items array");
                }
                File.AppendAllLines(Path.Combine(output, destination + ".json"), new[] { items.ToJsonString() });
                return (items.Count.ToString(), "200", items.Count + " " + destination + " items received");
            }
            return (null, "400", "Unknown destination: " + destination);
        }
    }
}
