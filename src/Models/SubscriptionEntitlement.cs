/*
 * Subscription models: the locally held subscription state with tier, status, device counts and
 * validation timestamps, and a per-feature entitlement that describes what the current tier
 * allows. SubscriptionState can be copied with Clone or created as a free default with CreateFree.
 * FeatureEntitlement turns its stored access level into the booleans callers check.
 */
using System;

namespace GalnoNor.Optimizer.Models;

public sealed class SubscriptionState
{
    public string UserId { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public SubscriptionTier Tier { get; set; } = SubscriptionTier.Free;

    public SubscriptionStatus Status { get; set; } = SubscriptionStatus.Free;

    /// <summary>
    /// A plain new instance already holds the free tier, free status, a one-device limit and one
    /// active device.
    /// </summary>
    public int DeviceLimit { get; set; } = 1;

    public int ActiveDeviceCount { get; set; } = 1;

    public DateTime? CurrentPeriodStartsUtc { get; set; }

    public DateTime? CurrentPeriodEndsUtc { get; set; }

    public DateTime? TrialEndsUtc { get; set; }

    public DateTime? LastValidatedUtc { get; set; }

    public DateTime? OfflineGraceUntilUtc { get; set; }

    public string ProviderCustomerId { get; set; } = string.Empty;

    public string ProviderSubscriptionId { get; set; } = string.Empty;

    public bool IsServerVerified { get; set; }

    public string Source { get; set; } = "Local default";

    public string CacheIntegrity { get; set; } = string.Empty;

    /// <summary>
    /// Copies all sixteen properties into a new instance. All of them are value types or strings,
    /// so changing the copy leaves the original unchanged.
    /// </summary>
    public SubscriptionState Clone()
    {
        return new SubscriptionState
        {
            UserId = UserId,
            Email = Email,
            Tier = Tier,
            Status = Status,
            CurrentPeriodStartsUtc = CurrentPeriodStartsUtc,
            CurrentPeriodEndsUtc = CurrentPeriodEndsUtc,
            TrialEndsUtc = TrialEndsUtc,
            LastValidatedUtc = LastValidatedUtc,
            OfflineGraceUntilUtc = OfflineGraceUntilUtc,
            IsServerVerified = IsServerVerified,
            DeviceLimit = DeviceLimit,
            ActiveDeviceCount = ActiveDeviceCount,
            ProviderCustomerId = ProviderCustomerId,
            ProviderSubscriptionId = ProviderSubscriptionId,
            Source = Source,
            CacheIntegrity = CacheIntegrity
        };
    }

    /// <summary>
    /// Differs from a plain new instance only by stamping LastValidatedUtc with the current UTC
    /// time. The state still stays marked as not server verified.
    /// </summary>
    public static SubscriptionState CreateFree()
    {
        return new SubscriptionState
        {
            Tier = SubscriptionTier.Free,
            Status = SubscriptionStatus.Free,
            IsServerVerified = false,
            DeviceLimit = 1,
            ActiveDeviceCount = 1,
            LastValidatedUtc = DateTime.UtcNow,
            Source = "Local default"
        };
    }
}

public sealed class FeatureEntitlement
{
    public GalnoNorFeature Feature { get; set; }

    public string FeatureName { get; set; } = string.Empty;

    public SubscriptionTier CurrentTier { get; set; }

    /// <summary>
    /// The three tier fields and the access level are all stored values; nothing here derives one
    /// from another.
    /// </summary>
    public SubscriptionTier EffectiveTier { get; set; }

    public SubscriptionTier FullAccessTier { get; set; }

    public FeatureAccessLevel AccessLevel { get; set; }

    public string BadgeText { get; set; } = string.Empty;

    public string AccessText { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string UpgradeMessage { get; set; } = string.Empty;

    /// <summary>
    /// Limited access still counts as usable; only Locked prevents use.
    /// </summary>
    public bool CanUse => AccessLevel != FeatureAccessLevel.Locked;

    /// <summary>
    /// HasFullAccess and IsLimited each match a single access level. Limited is the level where
    /// CanUse and RequiresUpgrade are both true.
    /// </summary>
    public bool HasFullAccess => AccessLevel == FeatureAccessLevel.Included;

    public bool IsLimited => AccessLevel == FeatureAccessLevel.Limited;

    /// <summary>
    /// True for Limited as well as Locked, so partial access still offers an upgrade.
    /// </summary>
    public bool RequiresUpgrade => AccessLevel != FeatureAccessLevel.Included;
}
