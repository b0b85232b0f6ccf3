using Sentinel.Core.Ativacao;

namespace Sentinel.Service.Modulos;

/// <summary>
/// Retoma a ativação que ficou pendente (sem rede, servidor fora ou aguardando liberação no site)
/// com a chave guardada; sem pendência, o ciclo não faz nada.
/// </summary>
public sealed class ModuloAtivacao : ModuloBase
{
    private readonly IServicoAtivacao _ativacao;

    public ModuloAtivacao(IServicoAtivacao ativacao, ILogger<ModuloAtivacao> log)
        : base(log)
    {
        _ativacao = ativacao;
    }

    public override string Nome => "Ativação";
    public override TimeSpan Intervalo => TimeSpan.FromMinutes(1);
    public override bool ExigeAtivacao => false;

    protected override Task ExecutarCicloAsync(CancellationToken ct) => _ativacao.RetomarPendenteAsync(ct);
}
