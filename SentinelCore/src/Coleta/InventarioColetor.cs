using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>Inventário por WMI (fabricante, CPU, memória, discos, BIOS, sistema) e a licença do Windows.</summary>
public sealed class InventarioColetor : IInventarioColetor
{
    private const double Gb = 1024d * 1024 * 1024;

    /// <summary>Nunca null: o que o WMI não responder fica sem informação.</summary>
    public Task<InventarioInfo?> ColetarAsync(CancellationToken ct = default) => Task.Run<InventarioInfo?>(() =>
    {
        var computador = Wmi.Primeiro("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem",
            i => new { Fabricante = Wmi.Texto(i, "Manufacturer"), Modelo = Wmi.Texto(i, "Model"), Memoria = Wmi.Inteiro(i, "TotalPhysicalMemory") });
        var cpu = Wmi.Primeiro("SELECT Name, NumberOfCores FROM Win32_Processor",
            i => new { Nome = Wmi.Texto(i, "Name"), Nucleos = Wmi.Inteiro(i, "NumberOfCores") });
        var sistema = Wmi.Primeiro("SELECT BuildNumber, InstallDate FROM Win32_OperatingSystem",
            i => new { Build = Wmi.Texto(i, "BuildNumber"), Instalado = Wmi.Data(i, "InstallDate") });
        var modulos = Wmi.Todos("SELECT DeviceLocator, Capacity, ConfiguredClockSpeed, Manufacturer FROM Win32_PhysicalMemory",
            i => new ModuloMemoriaInfo
            {
                Banco = Wmi.Texto(i, "DeviceLocator"),
                CapacidadeGb = Math.Round((Wmi.Inteiro(i, "Capacity") ?? 0) / Gb, 1),
                VelocidadeMhz = (int?)Wmi.Inteiro(i, "ConfiguredClockSpeed"),
                Fabricante = Wmi.Texto(i, "Manufacturer"),
            });
        var discos = Wmi.Todos("SELECT Model, MediaType, Size, SerialNumber FROM Win32_DiskDrive",
            i => new UnidadeArmazenamentoInfo
            {
                Modelo = Wmi.Texto(i, "Model"),
                TipoMidia = Wmi.Texto(i, "MediaType"),
                TamanhoGb = Math.Round((Wmi.Inteiro(i, "Size") ?? 0) / Gb, 1),
                Serial = Wmi.Texto(i, "SerialNumber"),
            });
        var bios = Wmi.Primeiro("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", i => Wmi.Texto(i, "SMBIOSBIOSVersion"));
        var licenca = LicencaWindows.Ler();

        return new InventarioInfo
        {
            Fabricante = computador?.Fabricante,
            Modelo = computador?.Modelo,
            Cpu = cpu?.Nome,
            CpuNucleos = (int?)cpu?.Nucleos,
            RamGb = computador?.Memoria is > 0 and var memoria ? (int)Math.Round(memoria / Gb) : null,
            ModulosMemoria = modulos.Count > 0 ? modulos : null,
            Armazenamento = discos.Count > 0 ? discos : null,
            VersaoBios = bios,
            BuildSistema = sistema?.Build,
            DataInstalacaoSistemaUtc = sistema?.Instalado,
            EdicaoWindows = licenca.Edicao,
            EdicaoWindowsId = licenca.EdicaoId,
            WindowsAtivado = licenca.Ativado,
            StatusLicencaWindows = licenca.Status,
        };
    }, ct);
}
