using System.Diagnostics;
using Sentinel.Core.Provisionamento;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Cumpre a solicitação de provisionamento que o painel deixou na pasta protegida (conta local,
/// papel de parede dos usuários, instalador baixado) e grava o resultado que o painel espera.
/// </summary>
public sealed class ModuloProvisionamento : ModuloBase
{
    public ModuloProvisionamento(ILogger<ModuloProvisionamento> log)
        : base(log)
    {
    }

    public override string Nome => "Provisionamento";

    // O painel consulta o resultado a cada 2 s e desiste em 2 min.
    public override TimeSpan Intervalo => TimeSpan.FromSeconds(10);

    protected override async Task ExecutarCicloAsync(CancellationToken ct)
    {
        var s = ProvisionamentoStore.LerSolicitacao();
        if (s is null) return;
        Log.LogInformation("Provisionamento {Id} solicitado por {Autor}.", s.Id, s.SolicitadoPor);

        var passos = new List<PassoProvisionamento>();
        if (s.CriarUsuario)
        {
            passos.Add(await PassoAsync("Conta local", () => (string.Join("\n",
                "$senha = ConvertTo-SecureString ([Console]::In.ReadLine()) -AsPlainText -Force",
                $"New-LocalUser -Name {Aspas(s.NomeUsuario!)} -FullName {Aspas(s.NomeCompleto ?? "")} -Password $senha"
                    + (s.SenhaNuncaExpira ? " -PasswordNeverExpires" : "") + " -ErrorAction Stop | Out-Null",
                $"Add-LocalGroupMember -SID {(s.Administrador ? "'S-1-5-32-544'" : "'S-1-5-32-545'")} -Member {Aspas(s.NomeUsuario!)} -ErrorAction Stop"),
                ProvisionamentoStore.DesprotegerSenha(s.SenhaProtegida ?? "")), ct));
        }
        if (s.DefinirPapelDeParede)
        {
            var (estilo, lado) = s.EstiloPapelDeParede switch
            {
                "fit" => ("6", "0"), "stretch" => ("2", "0"), "center" => ("0", "0"), "tile" => ("0", "1"), "span" => ("22", "0"),
                _ => ("10", "0"),
            };
            var imagem = Aspas(ProvisionamentoStore.CaminhoProtegido(s.ArquivoPapelDeParede ?? ""));
            // Vale para cada perfil carregado; travado = também pela política, que o usuário não muda.
            passos.Add(await PassoAsync("Papel de parede", () => (string.Join("\n",
                "Get-ChildItem 'Registry::HKEY_USERS' | Where-Object { $_.PSChildName -match '^S-1-5-21-[0-9-]+$' } | ForEach-Object {",
                "  $desk = \"Registry::HKEY_USERS\\$($_.PSChildName)\\Control Panel\\Desktop\"",
                $"  Set-ItemProperty -Path $desk -Name Wallpaper -Value {imagem}",
                $"  Set-ItemProperty -Path $desk -Name WallpaperStyle -Value '{estilo}'",
                $"  Set-ItemProperty -Path $desk -Name TileWallpaper -Value '{lado}'",
                s.TravarPapelDeParede
                    ? "  $pol = \"Registry::HKEY_USERS\\$($_.PSChildName)\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\"; "
                      + $"New-Item -Path $pol -Force | Out-Null; Set-ItemProperty -Path $pol -Name Wallpaper -Value {imagem}; Set-ItemProperty -Path $pol -Name WallpaperStyle -Value '{estilo}'"
                    : "",
                "}"), null), ct));
        }
        if (s.InstalarProgramas)
        {
            passos.Add(await PassoAsync("Programas", () => (string.Join("\n",
                "$arquivo = Join-Path $env:TEMP ('sentinel_programa_' + [guid]::NewGuid().ToString('N') + '.exe')",
                $"Invoke-WebRequest -Uri {Aspas(s.UrlSharePoint ?? "")} -OutFile $arquivo -UseBasicParsing -ErrorAction Stop",
                "$p = Start-Process -FilePath $arquivo -Wait -PassThru",
                "Remove-Item -LiteralPath $arquivo -Force -ErrorAction SilentlyContinue",
                "exit $p.ExitCode"), null), ct));
        }

        ProvisionamentoStore.SalvarResultado(new ResultadoProvisionamento
        {
            Id = s.Id,
            ConcluidoEmUtc = DateTime.UtcNow,
            Sucesso = passos.All(p => p.Sucesso),
            Passos = passos,
        });
        // A senha protegida não fica à disposição depois de usada.
        ProvisionamentoStore.ExcluirSolicitacao();
    }

    /// <summary>Roda o script do passo no PowerShell; a entrada (a senha) vai pelo stdin, nunca na linha de comando.</summary>
    private async Task<PassoProvisionamento> PassoAsync(string passo, Func<(string Script, string? Entrada)> montar, CancellationToken ct)
    {
        try
        {
            var (script, entrada) = montar();
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            foreach (var argumento in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
            {
                psi.ArgumentList.Add(argumento);
            }
            using var processo = Process.Start(psi)
                ?? throw new InvalidOperationException("Não foi possível iniciar o PowerShell.");
            await processo.StandardInput.WriteLineAsync(entrada);
            processo.StandardInput.Close();
            var erro = await processo.StandardError.ReadToEndAsync(ct);
            await processo.WaitForExitAsync(ct);
            return processo.ExitCode == 0
                ? PassoProvisionamento.Ok(passo, "Concluído.")
                : PassoProvisionamento.Erro(passo, string.IsNullOrWhiteSpace(erro) ? $"Código de saída {processo.ExitCode}." : erro.Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogWarning(ex, "Passo '{Passo}' do provisionamento falhou.", passo);
            return PassoProvisionamento.Erro(passo, ex.Message);
        }
    }

    // Literal de aspas simples do PowerShell: o valor nunca é interpretado como comando.
    private static string Aspas(string valor) => "'" + valor.Replace("'", "''") + "'";
}
