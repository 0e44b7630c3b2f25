/*
 * Describes a diagnostics tab by id, title and icon, visible by default.
 */
namespace BrinoRex.App.Models;

public record DiagnosticsTab(string Id, string Title, string Icon, bool IsVisible = true);
