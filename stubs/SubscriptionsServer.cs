// Stand-in for the game's subscriptions server, on 127.0.0.1 (a free port). POST /check with the form fields
// emails, appSku, purchaseSku and purchaseToken. No purchase is valid unless a test's own call granted its token.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Stubs {
  public class SubscriptionsServer {
    readonly HttpListener listener = new();
    readonly Dictionary<string, (string sku, DateTime until)> grants = [];
    readonly HashSet<string> seenTokens = [];
    readonly Dictionary<string, HashSet<string>> tokensOfEmail = [];
    public readonly string origin;

    public SubscriptionsServer() {
      var free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      origin = $"http://127.0.0.1:{((IPEndPoint) free.LocalEndpoint).Port}/";
      free.Stop();
      listener.Prefixes.Add(origin);
      listener.Start();
      Task.Run(serve);
    }

    /// <summary>The store sold this token of this SKU, valid until the date.</summary>
    public void grant(string purchaseToken, string purchaseSku, DateTime until) {
      lock (grants) grants[purchaseToken] = (purchaseSku, until);
    }

    async Task serve() {
      while (true) {
        var context = await listener.GetContextAsync();
        var form = HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        var found = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/check";
        context.Response.StatusCode = found ? 200 : 404;
        var body = Encoding.UTF8.GetBytes(found ? answer(form) : "not found");
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
      }
    }

    protected virtual string answer(NameValueCollection form) {
      lock (grants) {
        var emails = form.GetValues("emails") ?? [];
        var sent = (form.GetValues("purchaseToken") ?? []).Where(grants.ContainsKey).ToArray();
        foreach (var email in emails) tokensOfEmail.TryAdd(email, []);
        foreach (var email in emails) tokensOfEmail[email].UnionWith(sent);
        var valid = sent.Concat(emails.SelectMany(e => tokensOfEmail[e])).Distinct().Select(t => grants[t]).ToArray();
        var newSkus = sent.Where(seenTokens.Add).Select(t => grants[t].sku).ToArray();
        return JsonSerializer.Serialize(new {
          state = valid.Length == 0 ? null : new {
            until = new DateTimeOffset(valid.Max(g => g.until)).ToUnixTimeMilliseconds(),
            purchaseSkusThatAreNew = newSkus
          }
        });
      }
    }
  }
}
