using BrinoRex.Core;
using BrinoRex.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Shell;

public sealed class PreferenceRulesTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void EachUserScopeKeepsItsOwnValuesAndTheThemeFollowsTheScope()
    {
        var preferences = _context.Services.GetRequiredService<IUserPreferences>();
        var theme = _context.Services.GetRequiredService<IThemeState>();

        // Theme mode is kept per user scope: "bob" starts from the default Light, and switching
        // back to "alice" brings her Dark mode back.
        preferences.SetUserId("alice");
        theme.SetMode(ThemeMode.Dark);
        preferences.SetUserId("bob");
        Assert.Equal(ThemeMode.Light, theme.Mode);
        preferences.SetUserId("alice");
        Assert.Equal(ThemeMode.Dark, theme.Mode);

        // Get falls back to the given default both for a missing key and for a stored value that
        // cannot be read as the requested type.
        Assert.Equal(7, preferences.Get("missing", 7));
        preferences.Set("text", "not a number");
        Assert.Equal(3, preferences.Get("text", 3));
    }

    [Fact]
    public void TtsGenderFromSettingsReachesListenersOfItsKey()
    {
        var notifier = _context.Services.GetRequiredService<IUserPreferencesChangeNotifier>();
        var settings = _context.Services.GetRequiredService<IAppSettingsService>();
        var keys = new List<string>();
        int changed = 0;
        notifier.PreferenceChanged += keys.Add;
        settings.Changed += () => changed++;

        // 9 is not kept: it reads back as 0. Both writes still notify listeners with the key
        // "app.ttsGender" and raise Changed, so the expected counts are two each.
        settings.TtsPreferredGender = 2;
        settings.TtsPreferredGender = 9;

        Assert.Equal(["app.ttsGender", "app.ttsGender"], keys);
        Assert.Equal(2, changed);
        Assert.Equal(0, settings.TtsPreferredGender);
    }

    [Fact]
    public void ThemeBackgroundSourceNamesMeetAndTheBackgroundIsKept()
    {
        // Old and new enum names share values, so settings saved under either name compare equal.
        Assert.Equal(ThemeBackgroundSourceKind.Image, ThemeBackgroundSourceKind.UserDefined);
        Assert.Equal(ThemeBackgroundSourceKind.LocalImage, ThemeBackgroundSourceKind.UserDefined);
        Assert.Equal(ThemeBackgroundSourceKind.CuratedPreset, ThemeBackgroundSourceKind.ProviderDriven);
        Assert.Equal(ThemeBackgroundSourceKind.AiGenerated, ThemeBackgroundSourceKind.Ai);

        var state = _context.Services.GetRequiredService<IThemeBackgroundState>();
        // ProviderDriven is stored and read back as CuratedPreset because the two names are equal.
        // Disabling afterwards must keep the image.
        state.Set(new ThemeBackgroundSettings(true, ThemeBackgroundSourceKind.ProviderDriven, providerId: "p", generatedImageUrl: "data:x"));
        state.SetEnabled(false);

        // A second context on the same app data directory stands in for a restart and reads the
        // saved state.
        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        var kept = restarted.Services.GetRequiredService<IThemeBackgroundState>().Current;
        Assert.False(kept.Enabled);
        Assert.Equal(ThemeBackgroundSourceKind.CuratedPreset, kept.SourceKind);
        Assert.Equal("data:x", kept.EffectiveImageUrl);
    }

    public void Dispose() => _context.Dispose();
}
