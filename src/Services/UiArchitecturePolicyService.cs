/*
 * Checks a caller's layer sequence against one fixed four-entry list, requiring the same count and
 * an exact ordinal, case-sensitive match at every position.
 */
using System;
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Services;

public sealed class UiArchitecturePolicyService
{
    public IReadOnlyList<string> RequiredPresentationLayers { get; } =
    [
        "Page",
        "ViewModel",
        "Presentation/Intelligence Service",
        "Authoritative Domain Service"
    ];

    public bool IsValidLayerOrder(IEnumerable<string> layers)
    {
        if (layers == null)
        {
            return false;
        }

        // The input is copied once so it is enumerated a single time before counting and indexing;
        // for example, a three-entry input fails at the count check.
        var actual = new List<string>(layers);

        if (actual.Count != RequiredPresentationLayers.Count)
        {
            return false;
        }

        for (var index = 0; index < actual.Count; index++)
        {
            if (!string.Equals(actual[index], RequiredPresentationLayers[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
