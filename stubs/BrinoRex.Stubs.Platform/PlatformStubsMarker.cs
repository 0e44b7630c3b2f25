namespace BrinoRex.Stubs.Platform;

/// <summary>
/// Plain stand-ins for the devices the program talks to (speech output, screen capture, virtual input).
/// </summary>
public static class PlatformStubs
{
}
