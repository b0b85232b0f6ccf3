using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sentinel.Core.Configuracao;

namespace Sentinel.Tests;

public sealed class OpcoesTests : TesteComDiretorio
{
    [Fact]
    public void Secao_Sentinel_e_lida_com_as_partes_Coleta_e_Autenticacao()
    {
        var opcoes = Montar(_ => Resposta(200), new()
        {
            ["Sentinel:BaseUrl"] = "http://127.0.0.1:5080",
            ["Sentinel:Coleta:StatusSegundos"] = "120",
            ["Sentinel:Autenticacao:PermitirChavePainelOffline"] = "false",
        }).GetRequiredService<IOptionsMonitor<SentinelOptions>>().CurrentValue;

        Assert.Equal(120, opcoes.Coleta.StatusSegundos);
        Assert.False(opcoes.Autenticacao.PermitirChavePainelOffline);
    }

    [Theory]
    [InlineData("Sentinel:BaseUrl", "ftp://127.0.0.1")]
    [InlineData("Sentinel:AuthBaseUrl", "site-sem-esquema")]
    [InlineData("Sentinel:Coleta:EventosSegundos", "0")]
    public void Configuracao_invalida_e_recusada_na_leitura(string chave, string valor)
    {
        var configuracao = new Dictionary<string, string?> { ["Sentinel:BaseUrl"] = "http://127.0.0.1:5080", [chave] = valor };
        var monitor = Montar(_ => Resposta(200), configuracao).GetRequiredService<IOptionsMonitor<SentinelOptions>>();

        var erro = Assert.Throws<OptionsValidationException>(() => monitor.CurrentValue);
        Assert.Contains(chave.Split(':')[^1], erro.Message);
    }
}
