using UsageDock.Core.Auth;
using UsageDock.Core.Theming;

namespace UsageDock.Core.Tests;

public sealed class BackdropLuminanceClassifierTests
{
    private static readonly RgbSample White = new(255, 255, 255);
    private static readonly RgbSample Black = new(0, 0, 0);

    [Fact]
    public void PicksThemeByMedianAndKeepsPreviousWhenUnclear()
    {
        // Means of these sets fall in the middle band; only the median decides.
        Assert.Equal(PanelTheme.Light, BackdropLuminanceClassifier.Classify([White, White, White, Black, Black], PanelTheme.Dark));
        Assert.Equal(PanelTheme.Dark, BackdropLuminanceClassifier.Classify([White, White, Black, Black, Black], PanelTheme.Light));
        Assert.Equal(PanelTheme.Light, BackdropLuminanceClassifier.Classify([new RgbSample(188, 188, 188)], PanelTheme.Light));
        Assert.Equal(PanelTheme.Dark, BackdropLuminanceClassifier.Classify([], PanelTheme.Dark));
    }
}

public sealed class OAuthCredentialStoreTests : TempFolderTest
{
    [Fact]
    public async Task MissingRefreshPropertyOrMalformedJsonReadsAsAbsent()
    {
        var valid = Write("valid.json", """{"access_token":"a","refresh_token":"r","expires_at":1900000000}""");
        var malformed = Write("malformed.json", """{"access_token":"a",""");

        Assert.Null(await new OAuthCredentialStore(valid, null, "access_token", null, "expires_at", ExpiryUnit.Seconds).ReadAsync());
        Assert.Null(await new OAuthCredentialStore(malformed, null, "access_token", "refresh_token", "expires_at", ExpiryUnit.Seconds).ReadAsync());
    }
}
