// Stand-in for the CentralSquare CAD API: serves only the calls that PartnerCadApi's
// CentralSquareController makes. It logs in one configured user and serves the JSON records of a
// file, keyed by their path. Tokens live in memory only, so a restart makes the issued ones fail.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var recordsPath = Path.Combine(app.Environment.ContentRootPath, app.Configuration["RecordsPath"]!);
var records = JsonNode.Parse(File.ReadAllText(recordsPath), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
var tokens = new ConcurrentDictionary<string, bool>();

app.MapPost("api/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["username"] != app.Configuration["Username"] || form["password"] != app.Configuration["Password"])
    {
        return Results.Unauthorized();
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    return Results.Json(new { access_token = token });
});

app.MapGet("{**path}", (string path, HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization["Bearer ".Length..]))
    {
        return Results.Unauthorized();
    }

    return records.TryGetPropertyValue(path, out var record)
        ? Results.Content(record!.ToJsonString(), "application/json")
        : Results.NotFound();
});

app.Run();
