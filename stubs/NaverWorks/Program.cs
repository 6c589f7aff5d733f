// Stand-in for the NAVER WORKS auth and API servers, which cannot be reached here.
// Run: dotnet NaverWorks.dll --urls http://127.0.0.1:8090 --data tenant.json --messages messages.jsonl
// The tenant file is read on each request, so that a test can write it:
//   {"clients": [{"clientId", "clientSecret", "serviceAccount", "publicKey" (PEM)}],
//    "users": [{"userId", ...}], "bots": [{"botId", "channels": ["channelId", ...]}]}
// Each accepted message is appended to the messages file as one JSON line {"path", "body"}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var dataFile = app.Configuration["data"];
var messagesFile = app.Configuration["messages"];
var tokens = new ConcurrentDictionary<string, string>();

JsonNode Tenant() => JsonNode.Parse(File.ReadAllText(dataFile));
IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);
bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && tokens.ContainsKey(header[7..]);

// JWT bearer grant: the client's id and secret, and an RS256 assertion signed with the client's key.
app.MapPost("/oauth2/v2.0/token", (HttpRequest request) =>
{
    var form = request.Form;
    var client = Tenant()["clients"].AsArray().FirstOrDefault(c => (string)c["clientId"] == form["client_id"]);
    if (client == null || (string)client["clientSecret"] != form["client_secret"]) return Error(401, "invalid_client");
    if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer") return Error(400, "unsupported_grant_type");

    var parts = form["assertion"].ToString().Split('.');
    if (parts.Length != 3) return Error(400, "invalid_grant");
    using var rsa = RSA.Create();
    rsa.ImportFromPem((string)client["publicKey"]);
    var header = JsonNode.Parse(Base64Url(parts[0]));
    var claims = JsonNode.Parse(Base64Url(parts[1]));
    var signed = rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]),
        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    if (!signed || (string)header["alg"] != "RS256" || (string)claims["iss"] != form["client_id"]
        || (string)claims["sub"] != (string)client["serviceAccount"]
        || (long)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        return Error(400, "invalid_grant");

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = form["client_id"];
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 86400, scope = form["scope"].ToString() });
});

// One page of users: count per page, cursor from the previous page's nextCursor. A cursor is
// opaque base64 text, as the real server's, e.g. "aWQ+OTk=" for "id>99" (after user 99).
app.MapGet("/v1.0/users", (HttpRequest request, int? count, string cursor) =>
{
    if (!Authorized(request)) return Error(401, "UNAUTHORIZED");
    var users = Tenant()["users"].AsArray();
    int size = count ?? 100, start = 0;
    try { if (!string.IsNullOrEmpty(cursor)) start = int.Parse(Encoding.ASCII.GetString(Convert.FromBase64String(cursor)).Split('>')[1]) + 1; }
    catch (Exception) { return Error(400, "INVALID_PARAMETER"); }
    var page = users.Skip(start).Take(size).Select(u => u.DeepClone()).ToArray();
    var next = start + size < users.Count ? Convert.ToBase64String(Encoding.ASCII.GetBytes($"id>{start + size - 1}")) : null;
    return Results.Json(new JsonObject { ["users"] = new JsonArray(page), ["responseMetaData"] = new JsonObject { ["nextCursor"] = next } });
});

IResult Message(HttpRequest request, string botId, Func<JsonNode, JsonNode, bool> known, JsonNode body)
{
    if (!Authorized(request)) return Error(401, "UNAUTHORIZED");
    var tenant = Tenant();
    var bot = tenant["bots"].AsArray().FirstOrDefault(b => (string)b["botId"] == botId);
    if (bot == null || !known(tenant, bot)) return Error(404, "NOT_FOUND");
    lock (messagesFile)
        File.AppendAllText(messagesFile, new JsonObject { ["path"] = request.Path.Value, ["body"] = body }.ToJsonString() + "\n");
    return Results.StatusCode(201);
}

app.MapPost("/v1.0/bots/{botId}/channels/{channelId}/messages", (HttpRequest request, string botId, string channelId, JsonNode body) =>
    Message(request, botId, (_, bot) => bot["channels"].AsArray().Any(c => (string)c == channelId), body));
app.MapPost("/v1.0/bots/{botId}/users/{userId}/messages", (HttpRequest request, string botId, string userId, JsonNode body) =>
    Message(request, botId, (tenant, _) => tenant["users"].AsArray().Any(u => (string)u["userId"] == userId), body));

app.Run();

static byte[] Base64Url(string text) =>
    Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
