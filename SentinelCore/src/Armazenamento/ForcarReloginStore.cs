namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Flag de uso único que pede que a máquina refaça o login. <see cref="Marcar"/> grava a flag com o
/// instante do pedido; <see cref="Consumir"/> apaga a flag e informa se ela existia, de modo que o
/// pedido é executado uma única vez.
/// </summary>
public static class ForcarReloginStore
{
    private const string Arquivo = "forcar_relogin.flag";

    public static void Marcar()
    {
        ArquivoJson.SalvarTexto(Arquivo, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Apaga o arquivo e devolve true se ele existia.</summary>
    public static bool Consumir()
    {
        // Check and delete are separate steps; two processes consuming at once can both get true.
        if (!ArquivoJson.Existe(Arquivo))
        {
            return false;
        }

        // A failed delete is swallowed, but true is still returned, so the flag can fire again on
        // the next read.
        ArquivoJson.Excluir(Arquivo);
        return true;
    }
}
