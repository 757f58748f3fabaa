using System;

namespace GalnoNor.Optimizer.Models
{
    /// <summary>
    /// Presentation-ready status metadata so repeated labels keep the same badge and tooltip meaning.
    /// </summary>
    public sealed class GalnoNorStatusDescriptor
    {
        public string Code { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Meaning { get; set; } = string.Empty;

        public GalnoNorStatusFamily Family { get; set; } = GalnoNorStatusFamily.Health;

        public GalnoNorStatusTone Tone { get; set; } = GalnoNorStatusTone.Neutral;

        /// <summary>
        /// Upper-cased with the invariant culture so the badge does not depend on the user's
        /// locale.
        /// </summary>
        public string Badge => Label.ToUpperInvariant();
    }
}
