using Sentinel.Core;
using Sentinel.Core.Ativacao;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Registro;
using Sentinel.Service;

var builder = Host.CreateApplicationBuilder(args);
var nomeServico = builder.Configuration["Sentinel:NomeServicoWindows"] ?? "SentinelAgent";
builder.Services.AddWindowsService(o => o.ServiceName = nomeServico);
builder.Logging.AddProvider(new LogArquivoProvider());
builder.Services.AdicionarSentinelCore(builder.Configuration, sessaoInterativa: false).AdicionarModulos().AdicionarMonitoramento();

using var host = builder.Build();

// Instalador: "Sentinel.Service <chave de ativação>" ativa esta máquina e sai com o código da resposta.
if (args is [var chave, ..] && !chave.StartsWith('-') && !chave.Contains('='))
{
    var resposta = await host.Services.GetRequiredService<IServicoAtivacao>().AtivarAsync(chave, "instalador");
    Console.WriteLine(resposta.Mensagem);
    return resposta.CodigoSaida;
}

// Atualização baixada e ainda não aplicada: vale no próximo início do agente.
if (host.Services.GetRequiredService<IAutoAtualizador>().AplicarSePendente(nomeServico))
{
    return 0;
}

await host.RunAsync();
return 0;
