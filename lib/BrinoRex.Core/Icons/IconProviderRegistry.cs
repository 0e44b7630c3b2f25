/*
 * Supplies the icon set manifests that IconThemeState and SxIconResolver look up: a
 * caller-supplied list or three built-in sets. Lookups match set ids ignoring case and take the
 * first match. Each built-in set maps the same sixteen semantic names to its own icon names. Its
 * renderer, ProviderClass and NamePrefix decide which path the resolver takes when it builds the
 * classes.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrinoRex.Core.Icons;

/// <summary>
/// The icon sets the program ships: Font Awesome (the names the program's pages use), Material
/// Symbols and Lucide. Each maps the semantic names ("action.save") to its own names.
/// </summary>
public sealed class IconProviderRegistry : IIconProviderRegistry
{
    /// <summary>
    /// IconThemeState uses this as the stored-value default for both the chosen and the fallback
    /// set, so a user with nothing stored gets Font Awesome.
    /// </summary>
    public const string DefaultProviderId = "fontawesome";
    /// <summary>
    /// This is the default style for a fresh user and also Font Awesome's own default style. It is
    /// a Free style, so it stays usable when Pro assets are off.
    /// </summary>
    public const string DefaultStyleId = "solid";

    private readonly IReadOnlyList<SxIconProviderManifest> _providers;

    /// <summary>
    /// A non-null sequence is copied into a list and replaces the built-in sets entirely, even when
    /// it is empty. Only null falls back to BuiltIn().
    /// </summary>
    public IconProviderRegistry(IEnumerable<SxIconProviderManifest>? providers = null)
    {
        _providers = providers?.ToList() ?? BuiltIn();
    }

    public IReadOnlyList<SxIconProviderManifest> Providers => _providers;

    public bool TryGetProvider(string? providerId, [NotNullWhen(true)] out SxIconProviderManifest? provider)
    {
        // This is a linear scan, so when two ids differ only in case the earlier manifest wins. An
        // unknown id leaves provider null and returns false.
        provider = _providers.FirstOrDefault(p => string.Equals(p.Id, providerId, StringComparison.OrdinalIgnoreCase));
        return provider is not null;
    }

    private static IReadOnlyList<SxIconProviderManifest> BuiltIn() =>
    [
        new SxIconProviderManifest(
            DefaultProviderId,
            "Font Awesome",
            SxIconRenderer.CssFont,
            SxIconLicenseTier.Free,
            [
                new SxIconStyleManifest("solid", "Solid", SxIconLicenseTier.Free, "fa-solid"),
                new SxIconStyleManifest("regular", "Regular", SxIconLicenseTier.Free, "fa-regular"),
                new SxIconStyleManifest("light", "Light", SxIconLicenseTier.Pro, "fa-light"),
                new SxIconStyleManifest("thin", "Thin", SxIconLicenseTier.Pro, "fa-thin"),
                new SxIconStyleManifest("duotone", "Duotone", SxIconLicenseTier.Pro, "fa-duotone"),
            ],
            DefaultStyleId,
            Aliases(
                ("navigation.home", "house"), ("navigation.back", "arrow-left"), ("navigation.forward", "arrow-right"),
                ("navigation.menu", "bars"), ("action.add", "plus"), ("action.save", "floppy-disk"),
                ("action.delete", "trash-can"), ("action.edit", "pen"), ("action.copy", "copy"),
                ("action.close", "xmark"), ("action.settings", "gear"), ("action.search", "magnifying-glass"),
                ("status.success", "circle-check"), ("status.warning", "triangle-exclamation"),
                ("status.error", "circle-xmark"), ("status.info", "circle-info")))
        {
            // Font Awesome icons carry only their own classes ("fa-solid fa-house").
            ProviderClass = "",
            NamePrefix = "fa-",
        },
        new SxIconProviderManifest(
            "material-symbols",
            "Material Symbols",
            SxIconRenderer.CssFont,
            SxIconLicenseTier.Free,
            [
                new SxIconStyleManifest("outlined", "Outlined", SxIconLicenseTier.Free, "material-symbols-outlined"),
                new SxIconStyleManifest("rounded", "Rounded", SxIconLicenseTier.Free, "material-symbols-rounded"),
                new SxIconStyleManifest("sharp", "Sharp", SxIconLicenseTier.Free, "material-symbols-sharp"),
            ],
            "outlined",
            Aliases(
                ("navigation.home", "home"), ("navigation.back", "arrow_back"), ("navigation.forward", "arrow_forward"),
                ("navigation.menu", "menu"), ("action.add", "add"), ("action.save", "save"),
                ("action.delete", "delete"), ("action.edit", "edit"), ("action.copy", "content_copy"),
                ("action.close", "close"), ("action.settings", "settings"), ("action.search", "search"),
                ("status.success", "check_circle"), ("status.warning", "warning"),
                ("status.error", "error"), ("status.info", "info")))
        {
            // This overrides the derived default, which would be "sx-icon-material-symbols".
            // Because NamePrefix stays empty and the renderer is CssFont, the resolver treats this
            // set as a ligature font. For "action.copy" it gives the classes "sx-icon-material
            // material-symbols-outlined" and the text "content_copy".
            ProviderClass = "sx-icon-material",
        },
        new SxIconProviderManifest(
            "lucide",
            "Lucide",
            SxIconRenderer.LucideSvg,
            SxIconLicenseTier.Free,
            [
                new SxIconStyleManifest("outline", "Outline", SxIconLicenseTier.Free, "lucide"),
            ],
            "outline",
            Aliases(
                ("navigation.home", "house"), ("navigation.back", "arrow-left"), ("navigation.forward", "arrow-right"),
                ("navigation.menu", "menu"), ("action.add", "plus"), ("action.save", "save"),
                ("action.delete", "trash-2"), ("action.edit", "pencil"), ("action.copy", "copy"),
                ("action.close", "x"), ("action.settings", "settings"), ("action.search", "search"),
                ("status.success", "circle-check"), ("status.warning", "triangle-alert"),
                ("status.error", "circle-x"), ("status.info", "info")))
        {
            // This equals the default derived from the id. With the prefix, "action.delete"
            // resolves to the classes "sx-icon-lucide lucide lucide-trash-2".
            ProviderClass = "sx-icon-lucide",
            NamePrefix = "lucide-",
        },
    ];

    /// <summary>
    /// Semantic keys compare ignoring case, so "Action.Save" finds the same entry. A semantic name
    /// repeated within one call makes ToDictionary throw when BuiltIn runs.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Aliases(params (string Semantic, string Name)[] pairs) =>
        pairs.ToDictionary(p => p.Semantic, p => p.Name, StringComparer.OrdinalIgnoreCase);
}
