using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Registro;

/// <summary>
/// Provider de log que grava em <c>sentinel.log</c> no diretório compartilhado. Única fonte de log de
/// todo processo Sentinel — Pai e UI — pra que o serviço sem janela tenha rastro e a bandeja possa
/// mostrar a "última ação" que enviou ao debug.
/// </summary>
/// <remarks>
/// A escrita é assíncrona: o produtor enfileira a linha (<see cref="Enfileirar"/> é sem I/O) e um
/// thread em segundo plano escreve no disco, de forma que um log nunca bloqueia o caminho do
/// chamador. A fila é limitada — em estouro (=produtor rápido demais para o disco) o item fica de
/// fora, nunca estoura memória.
///
/// Rotação simples: ao passar de <see cref="TamanhoMaximoBytes"/>, o arquivo vira <c>.1</c> (o
/// anterior <c>.1</c> vira <c>.2</c>; o mais antigo é apagado). Dois arquivos de 2 MB bastam: o painel
/// mostra as 300 últimas linhas, que ficam sempre no arquivo atual.
/// </remarks>
public sealed class LogArquivoProvider : ILoggerProvider
{
    private const long TamanhoMaximoBytes = 2 * 1024 * 1024;
    private const int ArquivosHistoricos = 2;
    private const int CapacidadeFila = 5000;

    private readonly string _caminhoArquivo;
    private readonly LogLevel _nivelMinimo;
    private readonly BlockingCollection<string> _fila = new(CapacidadeFila);
    private readonly ConcurrentDictionary<string, LogArquivo> _loggers = new();
    private readonly Thread _escritor;
    private bool _descartado;

    public LogArquivoProvider(string? caminhoArquivo = null, LogLevel nivelMinimo = LogLevel.Information)
    {
        _caminhoArquivo = caminhoArquivo ?? DiretorioCompartilhado.Arquivo("sentinel.log");
        _nivelMinimo = nivelMinimo;
        _escritor = new Thread(Escrever) { IsBackground = true, Name = "sentinel-log" };
        _escritor.Start();
    }

    public string CaminhoArquivo => _caminhoArquivo;

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, nome => new LogArquivo(nome, _nivelMinimo, Enfileirar));

    /// <summary>
    /// Enfileira a linha — sem I/O e sem bloqueio. Se a fila estiver cheia, o item é descartado em
    /// silêncio: perder uma linha de log nunca derruba o caminho do chamador.
    /// </summary>
    private void Enfileirar(string linha)
    {
        // After Dispose has called CompleteAdding, TryAdd would throw; this flag keeps late log
        // calls silent instead.
        if (_descartado)
        {
            return;
        }

        // TryAdd with no timeout returns false at once when 5000 lines are already queued, so the
        // line is dropped rather than the caller waiting.
        _fila.TryAdd(linha);
    }

    /// <summary>
    /// Loop do thread em segundo plano: consome a fila e escreve em disco. Qualquer falha de I/O é
    /// engolida individualmente — o escritor nunca morre por causa de um arquivo bloqueado (locking do
    /// antivírus, por exemplo) num instante específico.
    /// </summary>
    private void Escrever()
    {
        // The loop ends only after CompleteAdding and once the queue is empty, which is what lets
        // Dispose wait for the pending lines to be written.
        foreach (string linha in _fila.GetConsumingEnumerable())
        {
            try
            {
                // Rotation is checked before every append, so the file can pass the limit by at
                // most one line before it moves to .1.
                RotacionarSeNecessario();
                File.AppendAllText(_caminhoArquivo, linha + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                // Arquivo bloqueado (antivírus, OneDrive na pasta do usuário) — tenta de novo na
                // próxima linha. Se o log nunca conseguir escrever, o Sentinel segue funcionando.
            }
        }
    }

    private void RotacionarSeNecessario()
    {
        try
        {
            FileInfo info = new(_caminhoArquivo);
            // A missing file or one under 2 MB (2,097,152 bytes) needs no rotation.
            if (!info.Exists || info.Length < TamanhoMaximoBytes)
            {
                return;
            }

            // sentinel.log.2 apaga; sentinel.log.1 vira .2; sentinel.log vira .1.
            for (int indice = ArquivosHistoricos; indice >= 1; indice--)
            {
                string origem = indice == 1 ? _caminhoArquivo : $"{_caminhoArquivo}.{indice - 1}";
                string destino = $"{_caminhoArquivo}.{indice}";
                if (File.Exists(origem))
                {
                    // overwrite: true lets the move replace an existing .2, so the oldest file is
                    // dropped without a separate delete.
                    File.Move(origem, destino, overwrite: true);
                }
            }
        }
        catch
        {
            // Rotação é best-effort: se falhar, o arquivo cresce um pouco mais — nunca trava a escrita.
        }
    }

    public void Dispose()
    {
        if (_descartado)
        {
            return;
        }

        _descartado = true;

        // Espera o thread escritor esvaziar a fila antes de liberar o handle, com teto de 3s: em
        // desligamento limpo (SessionClosed/PowerOff) o processo tem poucos segundos antes de morrer.
        _fila.CompleteAdding();
        // If the join times out, Dispose goes on anyway and lines still queued are lost.
        bool terminou = _escritor.Join(TimeSpan.FromSeconds(3));

        // The queue is disposed only once the writer has finished; disposing it while the thread
        // is still running after the 3 s timeout could make that thread throw.
        if (terminou)
        {
            _fila.Dispose();
        }
    }

    /// <summary>
    /// Logger por categoria. O nome da categoria tende a ser o nome completo do tipo (ex.:
    /// <c>Sentinel.Core.Api.ApiClient</c>); só a última parte entra no arquivo, para a linha ficar
    /// legível.
    /// </summary>
    private sealed class LogArquivo : ILogger
    {
        private readonly string _categoria;
        private readonly LogLevel _nivelMinimo;
        private readonly Action<string> _escrever;

        public LogArquivo(string categoria, LogLevel nivelMinimo, Action<string> escrever)
        {
            // For a category without dots, Split returns the whole name, so the fallback is only
            // reached for unusual input.
            _categoria = categoria.Split('.').LastOrDefault() ?? categoria;
            _nivelMinimo = nivelMinimo;
            _escrever = escrever;
        }

        /// <summary>
        /// Scopes are not supported; callers get null, which using blocks accept.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is excluded explicitly because it is the highest enum value and would otherwise
        /// pass the threshold check.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _nivelMinimo && logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string mensagem = formatter(state, exception);
            // Local time is used so the panel shows the machine's own clock, with no time zone
            // marker in the line.
            string linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Abreviar(logLevel)}] {_categoria}: {mensagem}";
            if (exception is not null)
            {
                // Sem stack trace completo — o painel mostra 300 linhas e trace quebra a leitura.
                linha += $"{Environment.NewLine}    {exception.GetType().Name}: {exception.Message}";
            }

            _escrever(linha);
        }

        private static string Abreviar(LogLevel nivel) => nivel switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "AVI",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???",
        };
    }
}

/// <summary>Lê as últimas linhas do log, para o painel de diagnóstico da bandeja.</summary>
public static class LeitorLog
{
    /// <summary>
    /// As <paramref name="quantidade"/> últimas linhas, mais recentes primeiro. Nunca lança: arquivo
    /// ausente ou travado por causa de escrita simultânea vira lista vazia.
    /// </summary>
    public static IReadOnlyList<string> UltimasLinhas(int quantidade = 300, string? caminho = null)
    {
        string arquivo = caminho ?? DiretorioCompartilhado.Arquivo("sentinel.log");
        try
        {
            if (!File.Exists(arquivo))
            {
                return Array.Empty<string>();
            }

            // Compartilhamento ReadWrite: o processo que escreve segue com o arquivo aberto, e abrir
            // só para leitura nunca é bloqueado pelo escritor.
            using FileStream fluxo = new(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader leitor = new(fluxo, System.Text.Encoding.UTF8);

            // Fila circular enxuta: ficar só com as N últimas mantém o uso de RAM estável
            // independente do tamanho do arquivo.
            Queue<string> buffer = new(quantidade);
            while (leitor.ReadLine() is { } linha)
            {
                // Once N lines are held, the oldest is dropped before adding, so at most N lines
                // are kept in memory; with quantidade 0 the Queue is empty and Dequeue would
                // throw, which the catch turns into an empty list.
                if (buffer.Count == quantidade)
                {
                    buffer.Dequeue();
                }

                buffer.Enqueue(linha);
            }

            List<string> ultimas = new(buffer);
            // Reversing puts the most recent line first, as the panel expects.
            ultimas.Reverse();
            return ultimas;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
