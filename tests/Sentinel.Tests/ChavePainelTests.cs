using Microsoft.Extensions.DependencyInjection;
using Sentinel.Core.Autenticacao;
using Sentinel.Core.Seguranca;

namespace Sentinel.Tests;

public sealed class ChavePainelTests : TesteComDiretorio
{
    private static readonly Func<HttpRequestMessage, HttpResponseMessage> SiteInacessivel =
        _ => throw new HttpRequestException("sem rede");

    [Fact]
    public async Task Site_inacessivel_aceita_a_chave_do_painel_desta_maquina()
    {
        ChaveMaquinaStore.Salvar("km");
        var chave = ChavePainel.Gerar("SER123", "km");
        var autenticador = Montar(SiteInacessivel).GetRequiredService<IAutenticadorAdmin>();

        var resultado = await autenticador.AutenticarAsync("tecnico", chave.Replace("-", "").ToLowerInvariant());

        Assert.True(resultado.Sucesso);
        Assert.Equal(MetodoAutenticacao.ChavePainel, resultado.Metodo);
    }

    [Fact]
    public async Task Chave_de_outra_maquina_ou_de_outra_chave_e_recusada()
    {
        ChaveMaquinaStore.Salvar("km");
        var autenticador = Montar(SiteInacessivel).GetRequiredService<IAutenticadorAdmin>();

        Assert.False((await autenticador.AutenticarAsync("t", ChavePainel.Gerar("OUTRO-SERIAL", "km"))).Sucesso);
        Assert.False((await autenticador.AutenticarAsync("t", ChavePainel.Gerar("SER123", "outra"))).Sucesso);
    }

    [Fact]
    public async Task Site_alcancavel_ou_chave_offline_desabilitada_recusa_ate_a_chave_certa()
    {
        ChaveMaquinaStore.Salvar("km");
        var chave = ChavePainel.Gerar("SER123", "km");

        var comSite = Montar(_ => Resposta(404)).GetRequiredService<IAutenticadorAdmin>();
        Assert.Contains("servidor está acessível", (await comSite.AutenticarAsync("t", chave)).Mensagem);

        var desabilitada = Montar(SiteInacessivel, new()
        {
            ["Sentinel:BaseUrl"] = "http://127.0.0.1:5999",
            ["Sentinel:Autenticacao:PermitirChavePainelOffline"] = "false",
        }).GetRequiredService<IAutenticadorAdmin>();
        Assert.Contains("desabilitada", (await desabilitada.AutenticarAsync("t", chave)).Mensagem);
    }

    [Fact]
    public async Task Chave_backup_destrava_sem_chave_da_maquina()
    {
        ChaveBackupPainel.GerarEGuardar();
        var autenticador = Montar(SiteInacessivel).GetRequiredService<IAutenticadorAdmin>();

        Assert.True((await autenticador.AutenticarAsync("", ChaveBackupPainel.Ler()!)).Sucesso);
        Assert.Equal("Chave backup inválida para esta máquina.", (await autenticador.AutenticarAsync("", "ERRADA")).Mensagem);
    }
}
