using System.Security.AccessControl;
using System.Security.Principal;
using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Seguranca;

/// <summary>
/// Pasta só de administradores (<c>protegido</c> dentro do diretório compartilhado): SYSTEM e
/// Administradores gravam, Usuários só leem. Um arquivo dela só vale se o dono for administrativo e
/// ninguém mais puder alterá-lo.
/// </summary>
public static class PastaProtegida
{
    private const FileSystemRights DireitosDeEscrita =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Modo de teste: o diretório compartilhado foi redirecionado
    /// (<see cref="DiretorioCompartilhado.VariavelOverride"/>); ACLs, DPAPI e elevação ficam de fora.
    /// </summary>
    public static bool ModoTeste =>
        Environment.GetEnvironmentVariable(DiretorioCompartilhado.VariavelOverride) is not null;

    public static string Caminho => Path.Combine(DiretorioCompartilhado.Caminho, "protegido");

    public static string Arquivo(string nome) => Path.Combine(Caminho, nome);

    /// <summary>Cria a pasta e aplica a ACL sem herança (SYSTEM/Administradores: total; Usuários: leitura).</summary>
    public static void Garantir()
    {
        var pasta = Directory.CreateDirectory(Caminho);
        if (ModoTeste) return;

        var heranca = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            heranca, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl,
            heranca, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid), FileSystemRights.ReadAndExecute,
            heranca, PropagationFlags.None, AccessControlType.Allow));
        pasta.SetAccessControl(acl);
    }

    /// <summary>Existe, tem dono SYSTEM/Administradores e nenhuma outra conta pode alterá-lo.</summary>
    public static bool ArquivoConfiavel(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return false;
            if (ModoTeste) return true;

            var acl = new FileInfo(caminho).GetAccessControl();
            if (!Administrativo(acl.GetOwner(typeof(SecurityIdentifier)))) return false;
            foreach (FileSystemAccessRule regra in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (regra.AccessControlType == AccessControlType.Allow
                    && (regra.FileSystemRights & DireitosDeEscrita) != 0
                    && !Administrativo(regra.IdentityReference))
                    return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Existe e foi criado por um processo de administrador (dono SYSTEM/Administradores).</summary>
    public static bool CriadoPorAdministrador(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return false;
            return ModoTeste || Administrativo(new FileInfo(caminho).GetAccessControl().GetOwner(typeof(SecurityIdentifier)));
        }
        catch { return false; }
    }

    /// <summary>Tira a leitura de Usuários do arquivo: só SYSTEM e Administradores o abrem.</summary>
    public static void RestringirSemLeitura(string caminho)
    {
        if (ModoTeste) return;
        var acl = new FileSecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(caminho).SetAccessControl(acl);
    }

    /// <summary>O processo atual roda com o token de administrador (elevado ou SYSTEM).</summary>
    public static bool ProcessoElevado()
    {
        try
        {
            using var identidade = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identidade).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static SecurityIdentifier Sid(WellKnownSidType tipo) => new(tipo, null);

    private static bool Administrativo(IdentityReference? identidade) =>
        identidade is SecurityIdentifier sid
        && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
}
