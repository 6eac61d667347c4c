/*
 * Stand-in for the account web API (a sign-in service, not rebuilt) that GalvaLixApi calls, and
 * for the public-IP echo service that AtomSdk asks. It listens on 127.0.0.1 and answers the five
 * requests GalvaLixApi makes, in the shapes it parses, over the accounts listed in accounts.json,
 * kept in memory while it runs, and the public-IP request:
 *   POST   /auth/v1/accessToken  secretKey=...&grantType=secret  -> {"accessToken": ...}
 *   POST   /vam/v3/create        {"uuid": ...}  -> response_code 11001 for a known uuid, else
 *                                                  creates it and answers response_code 1
 *   POST   /vam/v2/generate      {"uuid": ...}  -> {"vpnUsername": ..., "vpnPassword": ...}
 *   GET    /vam/v2/status?vpnUsername=...        -> {"status": ...}
 *   DELETE /vam/v2/delete        {"vpnUsername": ...}
 *   GET    /ip                                   -> {"ip": ...}, the caller's address as seen here
 * Every request but the first and the last needs an X-AccessToken header that the first handed out.
 * Usage: dotnet run --project stubs/AccountApi [-- http://127.0.0.1:5080/]
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var tokens = new HashSet<string>();

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Account API stand-in listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (code, body) = Handle(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = code;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, JsonObject) Handle(HttpListenerRequest request)
{
    var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    var route = $"{request.HttpMethod} {request.Url!.AbsolutePath}";
    if (route == "POST /auth/v1/accessToken")
    {
        var form = System.Web.HttpUtility.ParseQueryString(text);
        if (string.IsNullOrWhiteSpace(form["secretKey"]) || form["grantType"] != "secret")
            return (401, new JsonObject { ["message"] = "Invalid secret key." });
        var token = Guid.NewGuid().ToString("N");
        tokens.Add(token);
        return (200, new JsonObject { ["accessToken"] = token });
    }

    if (route == "GET /ip")
        return (200, new JsonObject { ["ip"] = request.RemoteEndPoint.Address.ToString() });

    if (!tokens.Contains(request.Headers["X-AccessToken"] ?? ""))
        return (401, new JsonObject { ["message"] = "Invalid access token." });

    var json = text.Length > 0 ? JsonNode.Parse(text) : null;
    var uuid = (string?)json?["uuid"];
    var vpnUsername = (string?)json?["vpnUsername"] ?? request.QueryString["vpnUsername"];
    var byUuid = accounts.FirstOrDefault(a => a.Uuid == uuid);
    var byUser = accounts.FirstOrDefault(a => a.VpnUsername == vpnUsername);

    switch (route)
    {
        case "POST /vam/v3/create":
            if (string.IsNullOrWhiteSpace(uuid))
                return (400, new JsonObject { ["response_code"] = 0, ["message"] = "uuid is required." });
            if (byUuid != null)
                return (200, new JsonObject { ["response_code"] = 11001, ["message"] = "Account already exists." });
            var created = new Account(uuid, "vpn_" + uuid, Guid.NewGuid().ToString("N")[..12], "Active, expires on: " + DateTime.UtcNow.AddDays(30).ToString("MMMM d, yyyy"));
            accounts.Add(created);
            return (200, new JsonObject { ["response_code"] = 1, ["message"] = "Account created.", ["body"] = new JsonObject { ["vpnUsername"] = created.VpnUsername } });
        case "POST /vam/v2/generate":
            return byUuid == null
                ? (404, new JsonObject { ["message"] = "Account not found." })
                : (200, new JsonObject { ["body"] = new JsonObject { ["vpnUsername"] = byUuid.VpnUsername, ["vpnPassword"] = byUuid.VpnPassword } });
        case "GET /vam/v2/status":
            return byUser == null
                ? (404, new JsonObject { ["message"] = "Account not found." })
                : (200, new JsonObject { ["body"] = new JsonObject { ["status"] = byUser.Status } });
        case "DELETE /vam/v2/delete":
            if (byUser == null)
                return (404, new JsonObject { ["message"] = "Account not found." });
            accounts.Remove(byUser);
            return (200, new JsonObject { ["message"] = "Account deleted." });
        default:
            return (404, new JsonObject { ["message"] = "No such endpoint." });
    }
}

record Account(string Uuid, string VpnUsername, string VpnPassword, string Status);
