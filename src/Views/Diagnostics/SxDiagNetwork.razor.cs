using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Componente de visualização de tráfego de rede do HttpClient.
/// Exibe tabela com requisições capturadas (método, URL, status, tempo, tamanho).
/// Inscreve-se no evento OnRequestCompleted para atualizações em tempo real.
/// </summary>
public partial class SxDiagNetwork : IDisposable
{
    /// <summary>
    /// Starts empty so the markup can read Count before OnInitialized runs.
    /// </summary>
    private IReadOnlyList<NetworkRequestEntry> _requests = Array.Empty<NetworkRequestEntry>();

    /// <summary>
    /// Localizador injetado para internacionalização de labels.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Serviço de monitoramento de rede para obter requisições capturadas.
    /// </summary>
    [Inject]
    INetworkMonitorService NetworkMonitor { get; set; } = default!;

    /// <summary>
    /// Inicializa componente e inscreve-se em OnRequestCompleted.
    /// Obtém snapshot inicial de requisições do monitor.
    /// </summary>
    protected override void OnInitialized()
    {
        _requests = NetworkMonitor.GetRequests();
        NetworkMonitor.OnRequestCompleted += OnRequestCompleted;
    }

    /// <summary>
    /// Handler de evento OnRequestCompleted.
    /// Atualiza a lista de requisições e notifica a UI.
    /// </summary>
    private void OnRequestCompleted(NetworkRequestEntry _)
    {
        // The monitor may raise this event off the renderer's sync context, so the refresh is
        // marshalled through InvokeAsync before touching state and calling StateHasChanged.
        InvokeAsync(() =>
        {
            // The list is re-read on every event instead of appending the passed entry, so the
            // view always matches the monitor's current buffer.
            _requests = NetworkMonitor.GetRequests();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Limpa o buffer de requisições do monitor.
    /// </summary>
    private void OnClear()
    {
        NetworkMonitor.Clear();
        // Re-reads after Clear so the empty message shows; the click handler triggers the
        // re-render.
        _requests = NetworkMonitor.GetRequests();
    }

    /// <summary>
    /// Retorna BadgeAppearance apropriado para o status code HTTP.
    /// </summary>
    private static BadgeAppearance GetStatusBadge(int code) =>
        code switch
        {
            < 200 => BadgeAppearance.Default,
            < 300 => BadgeAppearance.Success,
            < 400 => BadgeAppearance.Warning,
            < 500 => BadgeAppearance.Severe,
            _ => BadgeAppearance.Danger,
        };

    /// <summary>
    /// Trunca URL para exibição em tabela (máximo 80 caracteres).
    /// </summary>
    private static string TruncateUrl(string url) =>
        url.Length > 80 ? url[..77] + "..." : url;

    /// <summary>
    /// Libera recursos e desinscreve-se do evento OnRequestCompleted.
    /// </summary>
    public void Dispose()
    {
        // Without this unsubscribe the monitor keeps a reference to the disposed component and
        // would keep invoking its handler.
        NetworkMonitor.OnRequestCompleted -= OnRequestCompleted;
    }
}
