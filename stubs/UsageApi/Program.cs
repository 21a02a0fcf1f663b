// Stand-in, not the real services: serves the Anthropic OAuth usage endpoint and the Kimi Code usage
// endpoint on this machine, so the example can be tried without them. Usage comes from an accounts file
// that maps each access token to that account's usage body: dotnet run -- accounts.json --urls <url>
using System.Text.Json.Nodes;

var accountsPath = args[0];
var app = WebApplication.Create(args[1..]);

IResult Usage(HttpRequest request)
{
    var accounts = JsonNode.Parse(File.ReadAllText(accountsPath));
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ", StringComparison.Ordinal) &&
        accounts?[authorization["Bearer ".Length..]] is JsonNode body
            ? Results.Text(body.ToJsonString(), "application/json")
            : Results.Unauthorized();
}

app.MapGet("/api/oauth/usage", (HttpRequest request) =>
    request.Headers["anthropic-beta"] == "oauth-2025-04-20" ? Usage(request) : Results.BadRequest());
app.MapGet("/coding/v1/usages", Usage);
app.Run();
