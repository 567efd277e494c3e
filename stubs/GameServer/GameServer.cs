// Stand-in for the game's server: the version check, the top page, the purchase API and the files of a
// bundles folder under the asset bundle URL, served on 127.0.0.1 with HttpListener.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

public class GameServer
{
    /// <summary>Purchases a new token may make.</summary>
    public const int PurchaseLimit = 10;

    private readonly string versionPath;
    private readonly string bundlesPath;
    private readonly string versionRoute;
    private readonly string bundlesRoute;
    private readonly string topRoute;
    private readonly string purchaseRoute;
    private readonly List<string> prefixes = new List<string>();

    // Per token: currency and purchases left.
    private readonly Dictionary<string, (int currency, int left)> accounts = new Dictionary<string, (int, int)>();
    private readonly object gate = new object();

    private HttpListener listener;
    private Task loop;

    /// <summary>The scheme://host:port/ prefixes it listens on.</summary>
    public IReadOnlyList<string> Prefixes { get { return prefixes; } }

    /// <summary>Takes the current environment's URLs from the settings JSON; an empty URL is left out.</summary>
    public GameServer(string settingsPath, string versionPath, string bundlesPath = null)
    {
        this.versionPath = versionPath;
        this.bundlesPath = bundlesPath;
        using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
        var root = doc.RootElement;
        int env = root.GetProperty("currentEnvironment").GetInt32();
        Uri Url(string field)
        {
            string url = root.GetProperty(field).GetProperty("array")[env].GetString();
            return string.IsNullOrEmpty(url) ? null : new Uri(url);
        }

        var version = Url("versionCheckURL");
        var top = Url("appTopURL_Android");
        var api = Url("apiURL_Android");
        var bundles = Url("assetBundleURL");
        versionRoute = version?.AbsolutePath;
        topRoute = top?.AbsolutePath;
        purchaseRoute = api == null ? null : api.AbsolutePath + "Purchase/PurchaseExec/";
        bundlesRoute = bundles?.AbsolutePath;
        foreach (var u in new[] { version, top, api, bundles })
        {
            if (u == null) continue;
            string prefix = u.Scheme + "://" + u.Host + ":" + u.Port + "/";
            if (!prefixes.Contains(prefix)) prefixes.Add(prefix);
        }
    }

    public void Start()
    {
        listener = new HttpListener();
        foreach (var p in prefixes) listener.Prefixes.Add(p);
        listener.Start();
        loop = Task.Run(AcceptLoop);
    }

    /// <summary>Closes the listener, which frees the port.</summary>
    public void Stop()
    {
        if (listener == null) return;
        listener.Close();
        try { loop.Wait(2000); } catch (AggregateException) { }
        listener = null;
        loop = null;
    }

    private async Task AcceptLoop()
    {
        var l = listener;
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); }
            catch (Exception) { break; } // listener closed
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "GET" && path == versionRoute)
            {
                // Read anew each time so the file can be edited while running.
                Reply(res, 200, "application/json", File.ReadAllText(versionPath));
            }
            else if (req.HttpMethod == "GET" && path == topRoute)
            {
                Reply(res, 200, "text/html; charset=utf-8",
                    "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Top</title></head>\n" +
                    "<body><p>Game server stand-in: top page.</p></body></html>\n");
            }
            else if (req.HttpMethod == "POST" && path == purchaseRoute)
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Reply(res, 200, "application/json", Purchase(HttpUtility.ParseQueryString(body)));
            }
            else if (req.HttpMethod == "GET" && BundleFile(path) is string file)
            {
                // Read anew each time, as the version file is.
                Reply(res, 200, "application/octet-stream", File.ReadAllBytes(file));
            }
            else
            {
                Reply(res, 404, "text/plain", "Not Found");
            }
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + res.StatusCode);
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
            try { res.Abort(); } catch (Exception) { }
        }
    }

    /// <summary>The file of the bundles folder that the path names under the asset bundle URL, or null.</summary>
    private string BundleFile(string path)
    {
        if (bundlesPath == null || bundlesRoute == null || !path.StartsWith(bundlesRoute)) return null;
        string file = Path.Combine(bundlesPath, path.Substring(bundlesRoute.Length));
        return File.Exists(file) ? file : null;
    }

    /// <summary>PurchaseExec: credits the price to the token when token, productId and receiptData are given.</summary>
    private string Purchase(System.Collections.Specialized.NameValueCollection form)
    {
        string token = form["token"], productId = form["productId"], receipt = form["receiptData"];
        string price = form["price"] ?? string.Empty;
        bool ok = !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(productId) && !string.IsNullOrEmpty(receipt);

        int currency = 0, left = PurchaseLimit;
        lock (gate)
        {
            if (token != null && accounts.TryGetValue(token, out var a)) (currency, left) = a;
            if (ok)
            {
                int amount;
                if (!int.TryParse(price, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out amount)) amount = 0;
                currency += amount;
                left = Math.Max(0, left - 1);
                accounts[token] = (currency, left);
            }
        }

        return JsonSerializer.Serialize(new
        {
            ErrorCode = ok ? 0 : 1,
            Price = price,
            TransactionId = TransactionId(receipt),
            AfterUserCurrency = currency,
            EnablePurchaseNum = left,
        });
    }

    /// <summary>The same receipt always gives the same id: the first 16 hex digits of its SHA-256.</summary>
    private static string TransactionId(string receipt)
    {
        if (string.IsNullOrEmpty(receipt)) return string.Empty;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(receipt))).Substring(0, 16).ToLowerInvariant();
    }

    private static void Reply(HttpListenerResponse res, int status, string contentType, string text)
    {
        Reply(res, status, contentType, Encoding.UTF8.GetBytes(text));
    }

    private static void Reply(HttpListenerResponse res, int status, string contentType, byte[] bytes)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }
}
