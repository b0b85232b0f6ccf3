using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sentinel.Core;
using Sentinel.Core.Armazenamento;
using Sentinel.Core.Seguranca;

namespace Sentinel.Core.Provisionamento;

/// <summary>
/// Troca de informações do provisionamento entre o Sentinel rodando como usuário comum
/// e o processo elevado (UAC):
/// <list type="bullet">
///   <item><description>O Sentinel grava a <b>solicitação</b> em C:\ProgramData\Sentinel e eleva só a cópia final.</description></item>
///   <item><description>O processo elevado grava o <b>resultado</b> no mesmo lugar e encerra — a telemetria a entrega ao servidor.</description></item>
/// </list>
/// A senha do novo usuário viaja <b>protegida pelo DPAPI</b> no escopo da máquina: só esta mesma
/// máquina consegue reabri-la. Em texto, jamais é gravada aqui.
/// </summary>
public static class ProvisionamentoStore
{
    public const string ArquivoSolicitacao = "provisionamento_solicitacao.json";
    public const string ArquivoResultado = "provisionamento_resultado.json";

    private static readonly Regex NomeImagemValido =
        new("^papel_de_parede\\.(jpg|jpeg|png|bmp)$", RegexOptions.IgnoreCase);
    private static readonly Regex NomeContaValido =
        new("^[A-Za-z0-9][A-Za-z0-9._-]{0,19}$");

    private static string CaminhoSolicitacao => PastaProtegida.Arquivo(ArquivoSolicitacao);

    // A solicitação nasce em pasta temporária (gravável sem elevar) e só chega à protegida pelo
    // gravador-auxiliar — que a valida antes de aceitar. Quem já é administrador (modo desktop)
    // grava direto, sem nem subir o UAC.

    /// <summary>Grava a solicitação. Gravação direta quando elevado; com elevação pelo gravador-auxiliar caso contrário.</summary>
    public static bool SalvarSolicitacao(SolicitacaoProvisionamento solicitacao)
    {
        // The request is written to a temp file first because the user process cannot write the
        // protected folder; the finally block deletes it on every path, including failure.
        string temp = GravacaoElevada.ArquivoTemporario(".json");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(solicitacao));
            string? imagem = solicitacao.DefinirPapelDeParede && solicitacao.ArquivoPapelDeParede != null
                ? CaminhoPreparo(solicitacao.ArquivoPapelDeParede) : null;

            // Already elevated (or in test mode), the helper is called in-process and no UAC
            // prompt is raised.
            if (PastaProtegida.ModoTeste || PastaProtegida.ProcessoElevado())
                return GravarSolicitacaoDeOrigem(temp, imagem);

            // The image argument is passed only when a wallpaper is requested, so the helper sees
            // either two or three arguments.
            return GravacaoElevada.Executar(imagem == null
                ? new[] { "provisionamento", temp }
                : new[] { "provisionamento", temp, imagem })
                == GravacaoElevada.Resultado.Ok;
        }
        catch { return false; }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Lado protegido da gravação (executado pelo gravador-auxiliar já com os direitos de
    /// administrador): valida a solicitação antes de aceitar, descarta o que não for etapa
    /// conhecida — sem isso, um arquivo forjado poderia criar usuário ou trocar papel de parede.
    /// </summary>
    public static bool GravarSolicitacaoDeOrigem(string origemJson, string? origemImagem)
    {
        // Refuses to run unelevated outside test mode, so this entry point cannot be used to write
        // the protected request without admin rights.
        if (!PastaProtegida.ModoTeste && !PastaProtegida.ProcessoElevado())
            return false;

        var s = JsonSerializer.Deserialize<SolicitacaoProvisionamento>(File.ReadAllText(origemJson));
        if (s == null) return false;

        // A missing or malformed Id is replaced, not rejected: only 32 lowercase hex digits pass,
        // the same shape Guid "N" produces.
        if (!Regex.IsMatch(s.Id ?? "", "^[0-9a-f]{32}$"))
            s.Id = Guid.NewGuid().ToString("N");
        // Account names must start with a letter or digit and have at most 20 characters in total,
        // e.g. "ana.silva" passes, ".ana" fails.
        if (s.CriarUsuario && !NomeContaValido.IsMatch(s.NomeUsuario ?? "")) return false;
        // An empty or blank URL is accepted here; only a non-empty URL must parse as absolute
        // https after trimming.
        if (s.InstalarProgramas && !string.IsNullOrWhiteSpace(s.UrlSharePoint)
            && !(Uri.TryCreate(s.UrlSharePoint.Trim(), UriKind.Absolute, out var l) && l.Scheme == Uri.UriSchemeHttps))
            return false;           // a pasta de instalação tem de ser https

        PastaProtegida.Garantir();
        if (s.DefinirPapelDeParede)
        {
            // Only the file name is kept, so any directory part in the request cannot choose where
            // the image lands.
            string nome = Path.GetFileName(s.ArquivoPapelDeParede ?? "");
            if (!NomeImagemValido.IsMatch(nome) || origemImagem == null || !File.Exists(origemImagem)
                || !PareceImagem(origemImagem))
                return false;
            // The image is copied before the request is published; a later failure can leave the
            // copy behind without a request pointing to it.
            File.Copy(origemImagem, CaminhoProtegido(nome), true);
            s.ArquivoPapelDeParede = nome;     // o processo do Sentinel não conhece o caminho protegido
        }

        // Written to a .tmp sibling and then moved, so readers never see a half-written request.
        string protegido = CaminhoSolicitacao;
        string tmp = protegido + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s));
        // Restringir antes de publicar: o alvo do rename ganha a ACL do diretório (mais permissiva).
        PastaProtegida.RestringirSemLeitura(tmp);
        File.Move(tmp, protegido, overwrite: true);
        return true;
    }

    public static SolicitacaoProvisionamento? LerSolicitacao()
    {
        try
        {
            // LerSolicitacao returns null both when the file fails the trust check and when
            // reading or parsing throws.
            if (!PastaProtegida.ArquivoConfiavel(CaminhoSolicitacao)) return null;   // adulterado: tratar como ausente
            return JsonSerializer.Deserialize<SolicitacaoProvisionamento>(File.ReadAllText(CaminhoSolicitacao));
        }
        catch { return null; }
    }

    /// <summary>Apaga a solicitação após cumpri-la — a senha protegida não pode ficar à disposição para reuso indevido.</summary>
    public static void ExcluirSolicitacao()
    {
        try { if (File.Exists(CaminhoSolicitacao)) File.Delete(CaminhoSolicitacao); }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Imagem do papel de parede (anexada à solicitação)

    /// <summary>Confere a assinatura do arquivo antes de autorizar: o caminho vem do Sentinel do usuário, que é parte não confiável.</summary>
    private static bool PareceImagem(string caminho)
    {
        // Only the first four bytes are inspected; fewer than two bytes read means no known
        // signature can match.
        var cabec = new byte[4];
        using (var entrada = File.OpenRead(caminho))
        {
            if (entrada.Read(cabec, 0, 4) < 2) return false;
        }
        // The check is by magic bytes only, independent of the file extension already checked by
        // NomeImagemValido.
        return (cabec[0] == 0xFF && cabec[1] == 0xD8)                                         // JPEG
            || (cabec[0] == 0x89 && cabec[1] == 'P' && cabec[2] == 'N' && cabec[3] == 'G')    // PNG
            || (cabec[0] == 'B' && cabec[1] == 'M');                                          // BMP
    }

    // -------------------------------------------------------------------------
    // Resultado (gravado pelo processo elevado, lido e entregue pela telemetria)

    public static bool SalvarResultado(ResultadoProvisionamento resultado)
        => ArquivoJson.Salvar(ArquivoResultado, resultado);

    /// <summary>Lê o resultado gravado pelo processo elevado; devolve null quando não houver.</summary>
    public static ResultadoProvisionamento? LerResultado()
        => ArquivoJson.Ler<ResultadoProvisionamento?>(ArquivoResultado, () => null);

    public static void ExcluirResultado() => ArquivoJson.Excluir(ArquivoResultado);

    // -------------------------------------------------------------------------
    // Caminhos auxiliares + proteção de senha

    /// <summary>Caminho (fora da pasta protegida) em que o Sentinel do usuário prepara o arquivo antes de pedir elevação.</summary>
    public static string CaminhoPreparo(string nomeArquivo)
        => Path.Combine(Path.GetTempPath(), "sentinel_prov_" + Path.GetFileName(nomeArquivo));

    public static string CaminhoProtegido(string nomeArquivo) => PastaProtegida.Arquivo(nomeArquivo);

    /// <summary>Protege a senha em claro com DPAPI (escopo: esta máquina) e devolve em Base64.</summary>
    public static string ProtegerSenha(string senha)
    {
        // The password is encoded as UTF-8 before protection; DesprotegerSenha must decode with
        // the same encoding.
        byte[] claro = System.Text.Encoding.UTF8.GetBytes(senha);
        // LocalMachine scope lets any account on this machine reopen it, which the elevated
        // process needs since it runs under a different identity.
        byte[] cifrado = System.Security.Cryptography.ProtectedData.Protect(
            claro, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(cifrado);
    }

    /// <summary>Reabre a senha protegida por <see cref="ProtegerSenha"/>. Só funciona na mesma máquina, com o mesmo escopo.</summary>
    public static string DesprotegerSenha(string protegidaBase64)
    {
        // Throws FormatException on invalid Base64 and CryptographicException when the data came
        // from another machine or scope.
        byte[] cifrado = Convert.FromBase64String(protegidaBase64);
        byte[] claro = System.Security.Cryptography.ProtectedData.Unprotect(
            cifrado, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return System.Text.Encoding.UTF8.GetString(claro);
    }
}

/// <summary>Pedido de provisionamento preparado pelo Sentinel do usuário e cumprido pelo processo elevado.</summary>
public sealed class SolicitacaoProvisionamento
{
    /// <summary>
    /// Defaults to a fresh Guid in "N" form, which matches the Id pattern GravarSolicitacaoDeOrigem
    /// accepts.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime SolicitadoEmUtc { get; set; } = DateTime.UtcNow;
    public string? SolicitadoPor { get; set; }

    public bool CriarUsuario { get; set; }
    public string? NomeUsuario { get; set; }
    public string? NomeCompleto { get; set; }
    public string? SenhaProtegida { get; set; }
    public bool Administrador { get; set; }
    public bool SenhaNuncaExpira { get; set; }

    public bool DefinirPapelDeParede { get; set; }
    public string? ArquivoPapelDeParede { get; set; }
    /// <summary>
    /// Used when the request omits the style.
    /// </summary>
    public string EstiloPapelDeParede { get; set; } = "fill";
    public bool TravarPapelDeParede { get; set; }

    public bool InstalarProgramas { get; set; }
    public string? UrlSharePoint { get; set; }
}

/// <summary>Resultado do provisionamento, com o desfecho de cada passo.</summary>
public sealed class ResultadoProvisionamento
{
    public string Id { get; set; } = "";
    public DateTime ConcluidoEmUtc { get; set; }
    public bool Sucesso { get; set; }
    public List<PassoProvisionamento> Passos { get; set; } = new();
}

public sealed class PassoProvisionamento
{
    public string Passo { get; set; } = "";
    public bool Sucesso { get; set; }
    public string? Mensagem { get; set; }

    public static PassoProvisionamento Ok(string passo, string? mensagem = null)
        => new() { Passo = passo, Sucesso = true, Mensagem = mensagem };

    public static PassoProvisionamento Erro(string passo, string mensagem)
        => new() { Passo = passo, Sucesso = false, Mensagem = mensagem };
}
