using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UsageDock.Core.Auth;

/// <summary>How a provider stores the epoch timestamp in its token part.</summary>
public enum ExpiryUnit
{
    Seconds,
    Milliseconds
}

/// <summary>Short-lived OAuth material read from a provider's local credential file.
/// Deliberately carries no refresh token: the provider's own CLI owns the credential
/// lifecycle. Neither field may ever be logged, echoed to the UI or shared.</summary>
public sealed record OAuthTokens(string AccessToken, DateTimeOffset ExpiresAt)
{
    // Auto-generated record printing would stringify the secret.
    public override string ToString() => "OAuthTokens([REDACTED])";
}

/// <summary>
/// Reads OAuth tokens directly from a provider's local credential JSON. Never writes.
/// </summary>
public sealed class OAuthCredentialStore
{
    private readonly string path;
    private readonly string? sectionName;
    private readonly string accessProperty;
    private readonly string? refreshProperty;
    private readonly string expiresProperty;
    private readonly ExpiryUnit expiryUnit;

    public OAuthCredentialStore(
        string path,
        string? sectionName,
        string accessProperty,
        string? refreshProperty,
        string expiresProperty,
        ExpiryUnit expiryUnit)
    {
        this.path = path;
        this.sectionName = sectionName;
        this.accessProperty = accessProperty;
        this.refreshProperty = refreshProperty;
        this.expiresProperty = expiresProperty;
        this.expiryUnit = expiryUnit;
    }

    public string Path => path;

    /// <summary>Returns the token part, or null when absent, malformed or incomplete.</summary>
    public async Task<OAuthTokens?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Without a configured refresh property the record is treated as absent.
        if (string.IsNullOrWhiteSpace(refreshProperty) || !File.Exists(path))
        {
            return null;
        }

        try
        {
            // A well-formed document whose root is not an object parses to null here, so the read
            // reports the record as absent rather than throwing.
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken)) as JsonObject;
            var section = Section(root);
            var accessToken = section?[accessProperty]?.GetValue<string?>();
            // A value of the wrong JSON type makes GetValue throw InvalidOperationException, which
            // the catch below turns into null.
            long? expires = section?[expiresProperty]?.GetValue<long>();
            if (string.IsNullOrWhiteSpace(accessToken) || expires is null)
            {
                return null;
            }

            // A unit mismatch shifts expiry by a factor of 1000: 1700000000 as Seconds equals
            // 1700000000000 as Milliseconds.
            var expiresAt = expiryUnit == ExpiryUnit.Milliseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds(expires.Value)
                : DateTimeOffset.FromUnixTimeSeconds(expires.Value);
            return new OAuthTokens(accessToken, expiresAt);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one string from the same section and does not need a refresh property. Returns null
    /// when the file, section or property is missing or unparseable.
    /// </summary>
    public async Task<string?> ReadStringPropertyAsync(string property, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken)) as JsonObject;
            return Section(root)?[property]?.GetValue<string?>();
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// With no section name the properties sit on the root. A section that is not an object yields
    /// null.
    /// </summary>
    private JsonObject? Section(JsonObject? root)
        => sectionName is null ? root : root?[sectionName] as JsonObject;
}
