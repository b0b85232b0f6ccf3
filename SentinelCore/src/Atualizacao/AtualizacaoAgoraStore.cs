using System.Globalization;
using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Atualizacao;

/// <summary>Pedido "Atualizar agora" feito na bandeja; o serviço aplica e apaga.</summary>
public static class AtualizacaoAgoraStore
{
    private const string Arquivo = "atualizar_agora.flag";

    public static bool Existe => ArquivoJson.Existe(Arquivo);

    public static bool Solicitar() =>
        ArquivoJson.SalvarTexto(Arquivo, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

    public static void Limpar() => ArquivoJson.Excluir(Arquivo);
}
