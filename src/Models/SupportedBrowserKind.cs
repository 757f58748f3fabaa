namespace GalnoNor.Optimizer.Models;

/// <summary>
/// The four browsers handled: Edge, Chrome, Brave and Firefox.
/// </summary>
public enum SupportedBrowserKind
{
    MicrosoftEdge = 0,
    GoogleChrome = 1,
    Brave = 2,
    MozillaFirefox = 3
}
