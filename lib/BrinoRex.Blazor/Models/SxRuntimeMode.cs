namespace BrinoRex.Blazor.Models;

/// <summary>Where the components run: the render mode of the host.</summary>
public enum SxRuntimeMode
{
    /// <summary>Interactive server rendering (a circuit per browser tab).</summary>
    Server,

    /// <summary>In the browser on WebAssembly.</summary>
    WebAssembly,

    /// <summary>In a native app's web view (Blazor Hybrid).</summary>
    Hybrid,

    /// <summary>Static server rendering, without interactivity.</summary>
    Static,
}
