namespace Sentinel.Core.Modelos;

/// <summary>Fonte física de uma posição, quando conhecida.</summary>
public enum OrigemPosicao
{
    Desconhecida,
}

/// <summary>Quanto a posição vale como prova de onde a máquina está.</summary>
public enum ConfiancaLocalizacao
{
    Desconhecida,

    /// <summary>Fixo de outro contexto (a interface do usuário) com fonte física conhecida.</summary>
    LocalVerificada,
}
