using Microsoft.AspNetCore.Components.Server.Circuits;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// Gives app-lifetime services the services of the session (circuit) whose event is being handled,
/// so they can reach its browser (the clipboard); null outside a session's activity.
/// </summary>
public sealed class CircuitServicesAccessor
{
    private static readonly AsyncLocal<IServiceProvider?> CurrentServices = new();

    public IServiceProvider? Services
    {
        get => CurrentServices.Value;
        set => CurrentServices.Value = value;
    }
}

/// <summary>
/// Sets <see cref="CircuitServicesAccessor.Services"/> around each inbound activity of a circuit.
/// </summary>
public sealed class ServicesAccessorCircuitHandler : CircuitHandler
{
    private readonly IServiceProvider _services;
    private readonly CircuitServicesAccessor _accessor;

    public ServicesAccessorCircuitHandler(IServiceProvider services, CircuitServicesAccessor accessor)
    {
        _services = services;
        _accessor = accessor;
    }

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(
        Func<CircuitInboundActivityContext, Task> next) =>
        async context =>
        {
            _accessor.Services = _services;
            await next(context);
            _accessor.Services = null;
        };
}
