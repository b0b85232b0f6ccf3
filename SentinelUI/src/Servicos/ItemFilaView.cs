/*
 * Wraps an `ItemFila` entry from the offline queue as read-only values for display binding. It
 * derives visibility flags and a status brush, and appends the local creation time to the summary.
 */
using System.Windows;
using System.Windows.Media;
using Sentinel.Core.Armazenamento;

namespace Sentinel.UI.Servicos;

public sealed class ItemFilaView
{
    public string Id { get; }
    public string ResumoExibicao { get; }
    public string Status { get; }
    public string? UltimoErro { get; }
    public int Tentativas { get; }

    public Visibility TemErro => string.IsNullOrWhiteSpace(UltimoErro) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Removal is offered only once the attempt count has reached `FilaOffline.TentativasMaximas`.
    /// </summary>
    public Visibility PodeRemover => Tentativas >= FilaOffline.TentativasMaximas ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any status other than "Enviado" or "Erro" falls back to the amber brush. All three keys must
    /// exist in the application resources.
    /// </summary>
    public Brush CorStatus => Status switch
    {
        "Enviado" => (Brush)Application.Current.Resources["SuccessGreen"],
        "Erro"    => (Brush)Application.Current.Resources["ErrorRed"],
        _         => (Brush)Application.Current.Resources["WarningAmber"]
    };

    public ItemFilaView(ItemFila item)
    {
        Id = item.Id;
        // The stored UTC time is converted to local time. For example, an entry created at 14:30
        // UTC on the 5th of March shows as "(05/03 11:30)" on a UTC−3 machine.
        ResumoExibicao = $"{item.ResumoExibicao} ({item.CriadoEmUtc.ToLocalTime():dd/MM HH:mm})";
        Status = item.Status;
        UltimoErro = item.UltimoErro;
        Tentativas = item.Tentativas;
    }
}
