using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Sentinel.Core.Api;
using Sentinel.Core.Armazenamento;
using Sentinel.UI.Shell;

namespace Sentinel.UI.Paginas;

/// <summary>
/// Página "QR Code" — exibe o QR do patrimônio guardado em cache local e, quando a API
/// devolve um novo, atualiza o cache e a exibição.
/// </summary>
public partial class PaginaQr : UserControl, IPaginaAtualizavel
{
    private readonly ISentinelApiClient _api;

    public PaginaQr(ISentinelApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    /// <summary>Carrega o QR cacheado imediatamente e em seguida tenta buscar um novo.</summary>
    public async Task AtualizarAsync()
    {
        // The cached QR is shown before the network call, so the page has content offline; with no
        // cache the "not available" text appears until the API returns one.
        Mostrar(QrCacheStore.Ler());
        try
        {
            var qr = await _api.BuscarQrMaquinaAsync();
            if (qr is null) return;          // nada novo, mantém o cacheado
            QrCacheStore.Salvar(qr);
            Mostrar(qr);
        }
        catch
        {
            // Offline / servidor instável — exibe o que estiver em cache e segue.
        }
    }

    private void Mostrar(Sentinel.Core.Api.QrMaquina? qr)
    {
        if (qr is null)
        {
            TxtPatrimonio.Text = "";
            TxtInfo.Text = "QR ainda não disponível - conecte à internet uma vez para buscá-lo no site.";
            return;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(qr.PngBase64));
        // OnLoad decodes the whole PNG during EndInit, so the bitmap no longer needs the memory
        // stream after this point.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();

        ImgQr.Source = bitmap;
        TxtPatrimonio.Text = qr.Patrimonio ?? "Sem patrimônio";
        TxtInfo.Text = "Escaneie para abrir o patrimônio e registrar manutenção no site. Código " + qr.Codigo;
    }
}
