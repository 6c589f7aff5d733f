/*
 * Checks the chatbot endpoints end to end. Each test seeds rows in the chatbot and galvilor
 * databases through Sql, writes the tenant JSON that the messaging server reads on each request,
 * and calls the service through Post. It then reads back the messages that server appended to its
 * JSON-lines file. Client registers a key-pair client both in naverworks_client_app and in the
 * tenant file, so a test may make several clients.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using static ErpReport.Tests.Service;

namespace ErpReport.Tests;

/// <summary>
/// Each test writes the NAVER WORKS stand-in's tenant and registers a client of its own, whose
/// private key lies at its CLIENT_KEY_PATH.
/// </summary>
public class ChatbotTests
{
    /// <summary>
    /// Each test instance has its own bot id, which the tenant lists with the single channel
    /// "channel-key".
    /// </summary>
    readonly string _bot = NewId("BOT");
    readonly List<object> _clients = new();
    /// <summary>
    /// 150 users fill one page of 100 and leave a second page of 50.
    /// </summary>
    readonly object[] _users = Enumerable.Range(0, 150).Select(i => new { userId = $"user{i}", email = $"user{i}@example.com" }).ToArray();

    /// <summary>
    /// pkcs8 picks the PEM form of the private key file, PKCS#8 or PKCS#1, so tests cover both;
    /// inUse stores the flag as Y or N.
    /// </summary>
    string Client(bool pkcs8, bool inUse = true)
    {
        var clientId = NewId("CLIENT");
        using var rsa = RSA.Create(2048);
        var keyPath = Path.Combine(RunDir, clientId + ".pem");
        File.WriteAllText(keyPath, pkcs8 ? rsa.ExportPkcs8PrivateKeyPem() : rsa.ExportRSAPrivateKeyPem());
        Sql("chatbot", "INSERT INTO naverworks_client_app VALUES ($1, 'secret', 'service@example.com', $2, $3)", clientId, keyPath, inUse ? "Y" : "N");
        // The tenant entry gets the same secret and service account as the row, plus the public
        // half of the key, so an assertion signed with the key file matches this client.
        _clients.Add(new { clientId, clientSecret = "secret", serviceAccount = "service@example.com", publicKey = rsa.ExportSubjectPublicKeyInfoPem() });
        // The file is rewritten whole, so it lists every client this test has made so far.
        File.WriteAllText(Path.Combine(RunDir, "naverworks.json"), JsonSerializer.Serialize(new
        {
            clients = _clients,
            users = _users,
            bots = new[] { new { botId = _bot, channels = new[] { "channel-key" } } }
        }));
        return clientId;
    }

    static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>The messages that the stand-in accepted, as path and JSON body.</summary>
    static List<(string, string)> Messages()
    {
        // Before any message has been accepted the file is absent, and the result is an empty
        // list.
        var file = Path.Combine(RunDir, "naverworks-messages.jsonl");
        return (File.Exists(file) ? File.ReadAllLines(file) : [])
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Select(message => (message.GetProperty("path").GetString(), message.GetProperty("body").GetRawText())).ToList();
    }

    [Fact]
    public async Task UserList_PagesThroughTheTenantsUsers()
    {
        var client = Client(pkcs8: false);
        var first = await Post("chatbot/userlist", new() { ["NW-ClientId"] = client });
        Assert.Equal(HttpStatusCode.OK, first.Status);
        Assert.Equal(100, first.Body.GetProperty("users").GetArrayLength());
        var cursor = first.Body.GetProperty("nextCursor").GetString();

        // The cursor is base64 and may hold '+', '/' or '=', so it is escaped for the query
        // string.
        var last = (await Post($"chatbot/userlist?cursor={Uri.EscapeDataString(cursor)}", new() { ["NW-ClientId"] = client })).Body;
        Assert.Equal(50, last.GetProperty("users").GetArrayLength());
        // The second page starts after user99, so its first user is user100.
        Assert.Equal("user100", last.GetProperty("users")[0].GetProperty("userId").GetString());
        // 100 + 100 is not below 150, so no further cursor is given.
        Assert.Equal(JsonValueKind.Null, last.GetProperty("nextCursor").ValueKind);
    }

    [Fact]
    public async Task UserList_NeedsAClientIdThatIsInUse()
    {
        // A missing header gives 400 with a "Message" property, while the refusals below use a
        // lower-case "message".
        var missing = await Post("chatbot/userlist");
        Assert.Equal(HttpStatusCode.BadRequest, missing.Status);
        Assert.Equal("NW-ClientId is missing.", missing.Body.GetProperty("Message").GetString());

        // A client stored with N is refused with 500 and its id in the message, whatever its key
        // format.
        var unused = Client(pkcs8: true, inUse: false);
        var refused = await Post("chatbot/userlist", new() { ["NW-ClientId"] = unused });
        Assert.Equal(HttpStatusCode.InternalServerError, refused.Status);
        Assert.Contains($"사용 중지된 ClientID입니다: {unused}", refused.Body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ChannelMessage_GoesToTheStoredChannelKey()
    {
        var client = Client(pkcs8: true);
        Sql("chatbot", "INSERT INTO naverworks_bot VALUES ($1, 'bot', 'secret', 'Y')", _bot);
        // The channel row maps the uniqueId "team" to "channel-key", and the stored key, not the
        // uniqueId, must appear in the message path.
        Sql("chatbot", "INSERT INTO naverworks_bot_channel VALUES ($1, 'team', 'channel-key', 'Y')", _bot);
        var headers = new Dictionary<string, string> { ["NW-ClientId"] = client };

        var content = new { type = "text", text = "hello" };
        var sent = await Post("chatbot/send/channel", headers, Json(new { botID = _bot, uniqueId = "team", msgContent = content }));
        Assert.Equal(HttpStatusCode.OK, sent.Status);
        // Only the content reaches the server, wrapped as {content}.
        Assert.Contains(($"/v1.0/bots/{_bot}/channels/channel-key/messages", Json(new { content })), Messages());

        // An unknown uniqueId gives 500, naming the bot and the uniqueId.
        var unknown = await Post("chatbot/send/channel", headers, $$"""{"botID": "{{_bot}}", "uniqueId": "other", "msgContent": "x"}""");
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
        Assert.Equal($"채널 정보가 존재하지 않습니다: {_bot} - other", unknown.Body.GetProperty("message").GetString());

        // A body with only botID is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("chatbot/send/channel", headers, $$"""{"botID": "{{_bot}}"}""")).Status);
    }

    [Fact]
    public async Task UserMessage_GoesToTheUsersApiKey_OrElseToTheIdItself()
    {
        var client = Client(pkcs8: false);
        var user = NewId("kim");
        Sql("chatbot", "INSERT INTO naverworks_bot VALUES ($1, 'bot', 'secret', 'Y')", _bot);
        // user_mst maps the new id to the key user7.
        Sql("galvilor", "INSERT INTO user_mst VALUES ($1, 'user7')", user);
        var headers = new Dictionary<string, string> { ["NW-ClientId"] = client };

        // The first id is sent in lower case, yet still matches its row and resolves to user7;
        // user8 has no row, so the id itself is the key.
        foreach (var (uniqueId, key) in new[] { (user.ToLowerInvariant(), "user7"), ("user8", "user8") })
        {
            var sent = await Post("chatbot/send/user", headers, Json(new { botID = _bot, uniqueId, msgContent = "hi " + uniqueId }));
            Assert.Equal(HttpStatusCode.OK, sent.Status);
            Assert.Contains(($"/v1.0/bots/{_bot}/users/{key}/messages", Json(new { content = "hi " + uniqueId })), Messages());
        }

        // An unknown bot gives 500, naming the bot id.
        var unknown = await Post("chatbot/send/user", headers, """{"botID": "NOBOT", "uniqueId": "user8", "msgContent": "x"}""");
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
        Assert.Equal("봇 정보가 존재하지 않습니다: NOBOT", unknown.Body.GetProperty("message").GetString());
    }
}
