namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Freshness grades for gathered evidence, from Live through Stale, plus Unavailable.
/// </summary>
public enum EvidenceFreshnessState
{
    Live = 0,
    Recent = 1,
    Aging = 2,
    Stale = 3,
    Unavailable = 4
}
