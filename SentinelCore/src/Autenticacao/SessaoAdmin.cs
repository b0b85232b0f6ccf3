namespace Sentinel.Core.Autenticacao;

/// <summary>
/// Sessão do painel admin, uma por processo. Expira após <see cref="TempoOcioso"/> sem atividade;
/// cada interação chama <see cref="Renovar"/>.
/// </summary>
public sealed class SessaoAdmin
{
    public static readonly TimeSpan TempoOcioso = TimeSpan.FromMinutes(15);

    private readonly object _trava = new();
    private readonly Timer _relogio;
    private DateTime _expiraEmUtc;

    /// <summary>Disparado quando a sessão expira por ociosidade, na thread do timer.</summary>
    public event Action? Encerrada;

    public SessaoAdmin()
    {
        _relogio = new Timer(_ => Expirar());
    }

    public string? Identificacao { get; private set; }

    /// <summary>Token do site, só no login pelo navegador.</summary>
    public string? TokenSite { get; private set; }

    public bool Ativa
    {
        get { lock (_trava) return Identificacao is not null && DateTime.UtcNow < _expiraEmUtc; }
    }

    public TimeSpan TempoRestante
    {
        get { lock (_trava) return Identificacao is null ? TimeSpan.Zero : Max(_expiraEmUtc - DateTime.UtcNow); }
    }

    /// <summary>Abre a sessão com o resultado de um login bem-sucedido.</summary>
    public void Iniciar(ResultadoAutenticacao resultado)
    {
        if (!resultado.Sucesso) return;
        lock (_trava)
        {
            Identificacao = resultado.Identificacao ?? "";
            TokenSite = resultado.TokenSite;
            Prorrogar();
        }
    }

    public void Renovar()
    {
        lock (_trava)
        {
            if (Identificacao is not null && DateTime.UtcNow < _expiraEmUtc) Prorrogar();
        }
    }

    /// <summary>Sair pelo painel: encerra sem o aviso de expiração.</summary>
    public void Encerrar()
    {
        lock (_trava) Limpar();
    }

    private void Expirar()
    {
        lock (_trava)
        {
            if (Identificacao is null || DateTime.UtcNow < _expiraEmUtc) return;
            Limpar();
        }
        Encerrada?.Invoke();
    }

    private void Prorrogar()
    {
        _expiraEmUtc = DateTime.UtcNow + TempoOcioso;
        _relogio.Change(TempoOcioso, Timeout.InfiniteTimeSpan);
    }

    private void Limpar()
    {
        Identificacao = null;
        TokenSite = null;
        _relogio.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private static TimeSpan Max(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}
