namespace BrinoRex.Blazor.Components;

/// <summary>
/// What <see cref="SxAvatarEditor"/> hands back on save.
/// </summary>
public sealed class AvatarEditorResult
{
    /// <summary>Gets the chosen avatar image: a data URL for a picked file, else the slot's URL.</summary>
    public string? CroppedDataUrl { get; init; }

    /// <summary>Gets the slot the image came from.</summary>
    public int SlotIndex { get; init; }

    /// <summary>Gets every slot's image at save time (null for empty slots).</summary>
    public IReadOnlyList<string?> SlotUrls { get; init; } = Array.Empty<string?>();
}

/// <summary>
/// Picks a user's avatar: five slots (slot 0 the current avatar), an image file picked into a slot,
/// and a large round preview of the selected slot (the round crop is the avatar's own). Save hands
/// the selected image on as a data URL.
/// </summary>
public partial class SxAvatarEditor
{
}
