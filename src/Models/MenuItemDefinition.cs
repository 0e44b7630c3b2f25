/*
 * Describes a menu entry, optionally shown only when experimental features are enabled.
 */
namespace BrinoRex.App.Models;

public record MenuItemDefinition(string Href, string Icon, string Label, bool RequiresExperimental = false);
