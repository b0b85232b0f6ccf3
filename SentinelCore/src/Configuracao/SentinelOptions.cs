namespace Sentinel.Core.Configuracao;

/// <summary>Seção "Sentinel" do appsettings.json, com as partes <c>Coleta</c> e <c>Autenticacao</c>.</summary>
public sealed class SentinelOptions
{
    /// <summary>API do agente (VPS de métricas). Obrigatória, URL absoluta http(s).</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Site principal (intranet). Vazio = usa o <see cref="BaseUrl"/>.</summary>
    public string AuthBaseUrl { get; set; } = "";

    /// <summary>Envia pelas rotas antigas em vez de <c>POST /api/telemetry</c>.</summary>
    public bool UsarTransporteLegado { get; set; }

    /// <summary>Nome do serviço do Windows do agente.</summary>
    public string NomeServicoWindows { get; set; } = "SentinelAgent";

    /// <summary>Padrão da instalação para esconder o ícone da bandeja (a configuração local prevalece).</summary>
    public bool OcultarBandeja { get; set; }

    public OpcoesColeta Coleta { get; set; } = new();

    public OpcoesAutenticacao Autenticacao { get; set; } = new();
}

/// <summary>Intervalos dos módulos do serviço, em segundos.</summary>
public sealed class OpcoesColeta
{
    public int StatusSegundos { get; set; } = 300;
    public int InventarioSegundos { get; set; } = 900;
    public int BateriaSegundos { get; set; } = 3600;
    public int LocalizacaoSegundos { get; set; } = 1800;
    public int EventosSegundos { get; set; } = 21600;
    public int AcoesRemotasSegundos { get; set; } = 60;
    public int AtualizacaoSegundos { get; set; } = 21600;
    public int DesativacaoSegundos { get; set; } = 60;
}

public sealed class OpcoesAutenticacao
{
    /// <summary>Aceita a chave de acesso ao painel quando o servidor está inacessível.</summary>
    public bool PermitirChavePainelOffline { get; set; } = true;
}
