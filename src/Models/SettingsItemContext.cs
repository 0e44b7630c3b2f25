/*
 * Pairs one settings item with the group definition it belongs to.
 */
using BrinoRex.Core.Settings;

namespace BrinoRex.App.Models;

public record SettingsItemContext(SettingsGroupDefinition Group, SettingsItemDefinition Item);
