using System.Text.Json;
using Sentinel.Core.Seguranca;

namespace Sentinel.Core.Configuracao;

/// <summary>Ajustes desta máquina feitos no painel; prevalecem sobre o appsettings.json.</summary>
public sealed class ConfiguracaoLocal
{
    public bool? OcultarBandeja { get; set; }

    public bool? EnviarChavesAoEntrar { get; set; }

    public string? AlteradoPor { get; set; }

    public DateTime? AlteradoEmUtc { get; set; }
}

/// <summary>
/// Configuração local na pasta protegida: qualquer um lê, só o administrador grava. O Sentinel do
/// usuário prepara o arquivo em pasta temporária e o gravador-auxiliar elevado
/// (verbo <see cref="Verbo"/>) o publica, como no provisionamento.
/// </summary>
public static class ConfiguracaoLocalStore
{
    public const string Arquivo = "configuracao_local.json";

    /// <summary>Verbo do gravador-auxiliar: <c>configuracao-local &lt;json&gt;</c> → <see cref="GravarDeOrigem"/>.</summary>
    public const string Verbo = "configuracao-local";

    /// <summary>Sem arquivo, ilegível ou adulterado: tudo null (vale o appsettings.json).</summary>
    public static ConfiguracaoLocal Ler()
    {
        try
        {
            var caminho = PastaProtegida.Arquivo(Arquivo);
            if (!PastaProtegida.ArquivoConfiavel(caminho)) return new();
            return JsonSerializer.Deserialize<ConfiguracaoLocal>(File.ReadAllText(caminho)) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Grava direto quando elevado; senão pede o UAC. False se o usuário recusar ou falhar.</summary>
    public static bool Salvar(ConfiguracaoLocal configuracao, string? autor)
    {
        configuracao.AlteradoPor = autor;
        configuracao.AlteradoEmUtc = DateTime.UtcNow;
        string temp = GravacaoElevada.ArquivoTemporario(".json");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(configuracao));
            if (PastaProtegida.ModoTeste || PastaProtegida.ProcessoElevado())
                return GravarDeOrigem(temp);
            return GravacaoElevada.Executar(new[] { Verbo, temp }) == GravacaoElevada.Resultado.Ok;
        }
        catch { return false; }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>Lado elevado: relê o arquivo preparado e o publica na pasta protegida.</summary>
    public static bool GravarDeOrigem(string origemJson)
    {
        if (!PastaProtegida.ModoTeste && !PastaProtegida.ProcessoElevado())
            return false;

        var configuracao = JsonSerializer.Deserialize<ConfiguracaoLocal>(File.ReadAllText(origemJson));
        if (configuracao is null) return false;

        PastaProtegida.Garantir();
        var destino = PastaProtegida.Arquivo(Arquivo);
        File.WriteAllText(destino + ".tmp", JsonSerializer.Serialize(configuracao));
        File.Move(destino + ".tmp", destino, overwrite: true);
        return true;
    }
}
