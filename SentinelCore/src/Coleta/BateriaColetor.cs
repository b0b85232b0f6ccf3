using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>Bateria por WMI: carga e estado (Win32_Battery), capacidades e ciclos (root\wmi).</summary>
public sealed class BateriaColetor : IBateriaColetor
{
    /// <summary>EstimatedRunTime quando a máquina está na tomada.</summary>
    private const long AutonomiaNaTomada = 71582788;

    public Task<BateriaInfo?> ColetarAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var bateria = Wmi.Primeiro("SELECT EstimatedChargeRemaining, BatteryStatus, EstimatedRunTime, Chemistry FROM Win32_Battery",
            i => new
            {
                Carga = Wmi.Inteiro(i, "EstimatedChargeRemaining"),
                Status = Wmi.Inteiro(i, "BatteryStatus"),
                Autonomia = Wmi.Inteiro(i, "EstimatedRunTime"),
                Quimica = Wmi.Inteiro(i, "Chemistry"),
            });
        if (bateria is null)
        {
            // Nenhuma bateria só é afirmado quando o WMI responde; WMI fora do ar = sem leitura.
            var wmiResponde = Wmi.Primeiro("SELECT Caption FROM Win32_OperatingSystem", _ => true);
            return wmiResponde ? new BateriaInfo { Presente = false } : null;
        }

        var projeto = Wmi.Primeiro("SELECT DesignedCapacity FROM BatteryStaticData",
            i => Wmi.Inteiro(i, "DesignedCapacity"), "root\\wmi");
        var cheia = Wmi.Primeiro("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity",
            i => Wmi.Inteiro(i, "FullChargedCapacity"), "root\\wmi");
        var ciclos = Wmi.Primeiro("SELECT CycleCount FROM BatteryCycleCount",
            i => Wmi.Inteiro(i, "CycleCount"), "root\\wmi");

        return new BateriaInfo
        {
            Presente = true,
            Percent = (int?)bateria.Carga,
            // BatteryStatus: 2 = na tomada, 3 = carga completa, 6 a 9 = carregando.
            Carregando = bateria.Status is null ? null : bateria.Status is >= 6 and <= 9,
            NaTomada = bateria.Status is null ? null : bateria.Status is 2 or 3 or (>= 6 and <= 9),
            CapacidadeProjetoMwh = projeto,
            CapacidadeCargaCompletaMwh = cheia,
            SaudePercent = projeto > 0 && cheia > 0 ? Math.Round(100.0 * cheia.Value / projeto.Value, 1) : null,
            CiclosDeCarga = (int?)ciclos,
            Quimica = bateria.Quimica switch
            {
                3 => "Chumbo-ácido",
                4 => "NiCd",
                5 => "NiMH",
                6 => "Li-ion",
                7 => "Zinco-ar",
                8 => "Li-Po",
                _ => null,
            },
            AutonomiaEstimadaMinutos = bateria.Autonomia is { } minutos && minutos != AutonomiaNaTomada ? (int)minutos : null,
        };
    }, ct);
}
