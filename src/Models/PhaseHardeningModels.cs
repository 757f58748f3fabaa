/*
 * Plain data holders for a list of named checks, each with a pass flag and an optional detail
 * text.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class PhaseHardeningReport
{
    public List<PhaseHardeningCheck> Checks { get; set; } = new();
}

public sealed class PhaseHardeningCheck
{
    public string Title { get; set; } = string.Empty;

    public bool Passed { get; set; }

    public string Detail { get; set; } = string.Empty;
}
