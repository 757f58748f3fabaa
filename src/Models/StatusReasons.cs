using System;

namespace GalnoNor.Optimizer.Models
{
    /// <summary>
    /// Broad product-level status families used across GalnoNor features.
    /// These values explain what a label means before the UI chooses a visual language.
    /// </summary>
    public enum GalnoNorStatusFamily
    {
        Unknown,
        Ready,
        Backup,
        Health,
        UpdateAction,
        SecurityExposure,
        SecurityCoverage,
        OperationOutcome,
        Measurement,
        Cleanup,
        ShieldProtection,
        Licensing
    }

    /// <summary>
    /// Shared visual tone guidance for GalnoNor status labels.
    /// These values describe priority and urgency rather than binding a status
    /// directly to an application-specific button style.
    /// </summary>
    public enum GalnoNorStatusTone
    {
        Info,
        Success,
        Warning,
        UpdateRequired,
        SecurityWarning,
        SecurityAlert
    }

    /// <summary>
    /// Presentation-ready status metadata so repeated labels keep the same badge and tooltip meaning.
    /// </summary>
    public sealed class GalnoNorStatusDescriptor
    {
        public string Code { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Meaning { get; set; } = string.Empty;

        public GalnoNorStatusFamily Family { get; set; } = GalnoNorStatusFamily.Unknown;

        public GalnoNorStatusTone Tone { get; set; } = GalnoNorStatusTone.Info;

        /// <summary>
        /// Upper-cased with the invariant culture so the badge does not depend on the user's
        /// locale.
        /// </summary>
        public string Badge => Label.ToUpperInvariant();
    }
}
