using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Api;
using Sentinel.Core.Seguranca;

namespace Sentinel.Tests;

public sealed class AssinaturaTests : TesteComDiretorio
{
    [Fact]
    public async Task Requisicao_leva_o_hmac_de_hostname_serial_e_timestamp_com_a_chave_da_maquina()
    {
        ChaveMaquinaStore.Salvar("chave-da-maquina");
        var cabecalhos = new Dictionary<string, string>();
        var api = Montar(pedido =>
        {
            foreach (var (nome, valores) in pedido.Headers) cabecalhos[nome] = string.Join(",", valores);
            return Resposta(200, "{}");
        }).GetRequiredService<ISentinelApiClient>();

        Assert.True((await api.EnviarAsync(HttpMethod.Post, "/api/telemetry", new { a = 1 })).Sucesso);

        Assert.Equal("PC-01", cabecalhos["X-Machine-Hostname"]);
        Assert.Equal("SER123", cabecalhos["X-Machine-Serial"]);
        var timestamp = long.Parse(cabecalhos["X-Machine-Timestamp"]);
        Assert.InRange(timestamp, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var esperado = Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("chave-da-maquina"), Encoding.UTF8.GetBytes($"PC-01|SER123|{timestamp}")));
        Assert.Equal(esperado, cabecalhos["X-Machine-Hash"]);
    }

    [Fact]
    public async Task Sem_chave_da_maquina_nada_e_enviado()
    {
        var api = Montar(_ => Resposta(200, "{}")).GetRequiredService<ISentinelApiClient>();

        var resultado = await api.EnviarAsync(HttpMethod.Get, "/api/machines/pending-actions");

        Assert.False(resultado.Sucesso);
        Assert.Contains("Sem chave", resultado.Mensagem);
        Assert.Equal(0, Chamadas);
    }
}
