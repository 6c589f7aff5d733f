using System.Net;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ErpReport.Tests;

/// <summary>The started service, its stand-in database and its run folder.</summary>
static class Service
{
    public const string ApiKey = "ERPTESTAPIKEY";
    public static readonly string RunDir = Environment.GetEnvironmentVariable("ERP_RUN") ?? "/tmp/erp-report";
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    /// <summary>A code no earlier run has used, as the tests share the database.</summary>
    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>POSTs with the API key unless headers name another (null leaves it out).</summary>
    public static async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, Dictionary<string, string> headers = null, string json = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json ?? "", Encoding.UTF8, "application/json") };
        headers ??= new();
        headers.TryAdd("API_KEY", ApiKey);
        foreach (var (name, value) in headers)
            if (value != null) request.Headers.Add(name, value);
        var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>Runs SQL in the stand-in database as an Oracle user of Web.config; values bind as $1, $2, ….</summary>
    public static List<object[]> Sql(string user, string sql, params object[] values)
    {
        var (password, database) = user == "ubob3_msg_tot" ? ("<password>", "ubob77") : (user, "erpdb");
        using var connection = new NpgsqlConnection($"Host=127.0.0.1;Database={database};Username={user};Password={password}");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }
}
