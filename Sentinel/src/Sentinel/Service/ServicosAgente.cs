using Sentinel.Core.Armazenamento;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Modelos;
using Sentinel.Core.Registro;
using Sentinel.Service.Modulos;

namespace Sentinel.Service;

public static class ServicosAgente
{
    /// <summary>Os módulos do serviço, os executores das ações remotas e o laço que roda os módulos.</summary>
    public static IServiceCollection AdicionarModulos(this IServiceCollection servicos)
    {
        servicos.AddSingleton<ModuloBase, ModuloAtivacao>();
        servicos.AddSingleton<ModuloBase, ModuloTelemetria>();
        servicos.AddSingleton<ModuloBase, ModuloStatus>();
        servicos.AddSingleton<ModuloBase, ModuloInventario>();
        servicos.AddSingleton<ModuloBase, ModuloBateria>();
        servicos.AddSingleton<ModuloBase, ModuloLocalizacao>();
        servicos.AddSingleton<ModuloBase, ModuloEventos>();
        servicos.AddSingleton<ModuloBase, ModuloAcoesRemotas>();
        servicos.AddSingleton<ModuloBase, ModuloAtualizacao>();
        servicos.AddSingleton<ModuloBase, ModuloDesativacao>();
        servicos.AddSingleton<ModuloBase, ModuloProvisionamento>();

        servicos.AddSingleton<IExecutorAcaoRemota, ExecutorDesativarMaquina>();
        servicos.AddSingleton<IExecutorAcaoRemota, ExecutorForcarAtualizacao>();
        servicos.AddSingleton<IExecutorAcaoRemota, ExecutorRenomearComputador>();

        servicos.AddHostedService<Agente>();
        return servicos;
    }
}

/// <summary>O serviço em execução: anota a versão e a partida no estado do agente e roda cada módulo.</summary>
public sealed class Agente(
    IEnumerable<ModuloBase> modulos,
    RegistroSaudeModulos saude,
    IAutoAtualizador atualizador,
    ILogger<Agente> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken ct)
    {
        EstadoAgenteStore.Atualizar(e =>
        {
            e.VersaoAgente = atualizador.VersaoAtual;
            e.IniciadoEmUtc = DateTime.UtcNow;
        });
        log.LogInformation("Sentinel {Versao} iniciado: {Modulos}.", atualizador.VersaoAtual, string.Join(", ", modulos.Select(m => m.Nome)));
        return Task.WhenAll(modulos.Select(m => Task.Run(() => m.RodarAsync(saude, ct), CancellationToken.None)));
    }
}
