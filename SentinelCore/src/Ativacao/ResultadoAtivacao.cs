namespace Sentinel.Core.Ativacao;

/// <summary>Resultado da ativação: ativado, sem rede, recusado pelo servidor, formato de chave inválido ou erro.</summary>
public enum ResultadoAtivacao
{
    /// <summary>Ativado com sucesso.</summary>
    Ativado,

    /// <summary>Sem conexão com o servidor — a chave fica salva e será reenviada na próxima execução.</summary>
    SemConexao,

    /// <summary>Servidor recusou a ativação — sem reenvio.</summary>
    Recusado,

    /// <summary>Formato da chave inválido — rejeitada sem chamar a API.</summary>
    FormatoInvalido,

    /// <summary>Qualquer outra falha inesperada.</summary>
    Erro,
}

/// <summary>Estado persistido da ativação.</summary>
public enum EstadoAtivacao
{
    /// <summary>Nada ativado ainda — o painel deve pedir uma chave normalmente.</summary>
    NaoAtivado,

    /// <summary>Chave lida/recebida, aguardando envio ao servidor na próxima execução (reenvio automático).</summary>
    Pendente,

    /// <summary>Ativado.</summary>
    Ativado,

    /// <summary>Servidor recusou de forma definitiva — painel deve mostrar "contate o administrador".</summary>
    Recusado,
}
