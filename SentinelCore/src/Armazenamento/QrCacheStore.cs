using Sentinel.Core.Api;

namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Cache local do último QR da máquina vindo do servidor (GET agent/machine-qr), para o popover
/// do tray seguir funcionando na rede do escritório (sem internet / servidor inacessível)
/// desde que a máquina já tenha falado com o servidor pelo menos uma vez. Best-effort: a ausência
/// do arquivo ou um registro incompleto é devolvido como null.
/// </summary>
public static class QrCacheStore
{
    private const string NomeArquivo = "qr_maquina.json";

    public static QrMaquina? Ler()
    {
        // A record with any of the three fields null is treated as missing cache, so the caller
        // only has to handle null.
        var qr = ArquivoJson.Ler<QrMaquina?>(NomeArquivo, () => null);

        return qr is not null && qr.Codigo is not null && qr.Url is not null && qr.PngBase64 is not null
            ? qr
            : null;
    }

    public static void Salvar(QrMaquina qr)
    {
        ArquivoJson.Salvar(NomeArquivo, qr);
    }
}
