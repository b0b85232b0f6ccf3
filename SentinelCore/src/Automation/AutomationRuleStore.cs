using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Automation;

/// <summary>
/// Les règles d'automatisation, dans <c>%ProgramData%\EldeVo\Sentinel\Automation\rules.json</c>.
/// </summary>
/// <remarks>
/// Forme disque : <c>{ "Version": 1, "Rules": [ ... ] }</c>. Les <b>hystérésis</b> et les
/// <b>états latchés</b> ne sont PAS stockés : un service qui s'arrête repart froid.
/// </remarks>
public sealed class AutomationRuleStore
{
    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly object _sync = new();

    public AutomationRuleStore(string? path = null)
    {
        StorePath = path ?? GetDefaultPath();
    }

    public string StorePath { get; }

    public static string GetDefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "Automation", "rules.json");

    /// <summary>
    /// Charge les règles. Tout problème — JSON illisible, version inconnue,
    /// règles refusées par <see cref="AutomationRules.TryNormalize"/> — rend l'ensemble vide
    /// et met le fichier de côté (<see cref="SetAsideCorruptFile"/>). Un fichier absent rend
    /// aussi l'ensemble vide.
    /// </summary>
    public AutomationRuleSet Load()
    {
        // The lock covers this instance only. It does not serialise other processes writing the
        // same file.
        lock (_sync)
        {
            if (!File.Exists(StorePath))
            {
                return AutomationRuleSet.Empty;
            }

            try
            {
                AutomationFile? file = JsonSerializer.Deserialize<AutomationFile>(
                    File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions);
                // Any version other than CurrentVersion, older or newer, is treated like a corrupt
                // file. A missing Rules array loads as an empty set, not as corruption.
                if (file is null || file.Version != CurrentVersion
                    || !AutomationRules.TryNormalize(new AutomationRuleSet(file.Rules ?? Array.Empty<AutomationRule>()), null,
                        out AutomationRuleSet rules, out _))
                {
                    SetAsideCorruptFile();
                    return AutomationRuleSet.Empty;
                }

                return rules;
            }
            catch (Exception ex) when (ex is JsonException or IOException
                                             or UnauthorizedAccessException or NotSupportedException)
            {
                SetAsideCorruptFile();
                return AutomationRuleSet.Empty;
            }
        }
    }

    /// <summary>Écrit atomiquement (fichier temporaire + <c>File.Move</c> écrasant).</summary>
    /// <returns>
    /// <c>false</c> avec le message de l'erreur si l'écriture échoue.
    /// </returns>
    public bool Save(AutomationRuleSet rules, out string? error)
    {
        ArgumentNullException.ThrowIfNull(rules);
        lock (_sync)
        {
            try
            {
                string? directory = Path.GetDirectoryName(Path.GetFullPath(StorePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The temp file sits next to the target under a unique name. The Move is then a
                // rename within one directory, so a reader sees either the old file or the new
                // one.
                string temp = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Written without a BOM.
                File.WriteAllText(temp,
                    JsonSerializer.Serialize(new AutomationFile(CurrentVersion, rules.Rules), JsonOptions),
                    new UTF8Encoding(false));
                File.Move(temp, StorePath, overwrite: true);
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
        }
    }

    private void SetAsideCorruptFile()
    {
        // A failed move is ignored: the file stays in place and Load still returns the empty set.
        try
        {
            // The timestamp has one-second resolution. With overwrite, a second set-aside within
            // the same second replaces the first.
            File.Move(StorePath, StorePath + ".corrupt-"
                + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
                overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Forme disque des règles.</summary>
    private sealed record AutomationFile(int Version, IReadOnlyList<AutomationRule> Rules);
}
