namespace Sentinel.Core.GameLibrary;

/// <summary>How sure a library provider is that the game is installed where it says.</summary>
public enum GameLibraryConfidence
{
    Unknown,
    Low,
    Medium,
    High
}
