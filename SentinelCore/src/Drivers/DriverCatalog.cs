/*
 * Catalog applicability outcomes (Applicable aliases Applies), match kinds, and a nullable
 * board-product reader contract.
 */
namespace Sentinel.Core.Drivers;

/// <summary>Applicability after the mandatory discriminants.</summary>
public enum CatalogApplicability
{
  Applies,
  Applicable = Applies,
  NotApplicable,
  NotBetterMatch,
}

public enum CatalogMatchKind { Newer, UpToDate }

public interface IBoardReader { string? ReadProduct(); }
