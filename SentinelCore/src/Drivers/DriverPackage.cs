namespace Sentinel.Core.Drivers;

/// <summary>
/// Un pilote embarqué au magasin Windows, tel que <c>pnputil /enum-drivers</c> l'annonce : assez
/// pour retrouver le fichier source et pour montrer à quoi il correspond.
/// </summary>
/// <param name="PublishedName">Nom publié, celui que pnputil accepte en argument.</param>
/// <param name="OriginalName">Nom d'origine du fichier source.</param>
/// <param name="Provider">Constructeur du pilote.</param>
/// <param name="ClassName">Classe d'appareil.</param>
/// <param name="Date">Date de publication du pilote, vide si elle n'a pas pu être lue.</param>
/// <param name="Version">Version du pilote, elle suit la date dans la sortie de pnputil.</param>
public sealed record DriverPackage(
    string PublishedName,
    string OriginalName,
    string Provider,
    string ClassName,
    DateTime? Date,
    string Version);
