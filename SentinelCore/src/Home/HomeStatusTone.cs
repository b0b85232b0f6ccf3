namespace Sentinel.Core.Home;

public enum HomeStatusTone
{
    Excellent,
    Watch,
    Attention,
    Problem
}
