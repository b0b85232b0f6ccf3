using System.Globalization;
using Sentinel.Core.Seguranca;

namespace Sentinel.Core.Armazenamento;

// "Interruptor" do Sentinel: com o arquivo presente, o Sentinel fica
// desativado. Só cria/vê um arquivinho de marca; nunca deleta nada.
public static class DesativacaoStore
{
    private const string Arquivo = "desativar.flag";

    // Confia no flag só se ele está na pasta protegida e é confiável
    // OU se foi criado por um administrador no diretório compartilhado.
    public static bool Existe()
        => PastaProtegida.ArquivoConfiavel(
               PastaProtegida.Arquivo(Arquivo))
            || PastaProtegida.CriadoPorAdministrador(
               DiretorioCompartilhado.Arquivo(Arquivo));

    public static void Criar()
    {
        // The protected folder must exist before writing, or WriteAllText throws.
        PastaProtegida.Garantir();
        // The flag content is just the creation time in round-trip format; only the file's
        // presence matters to Existe.
        File.WriteAllText(
            PastaProtegida.Arquivo(Arquivo),
            DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }
}
