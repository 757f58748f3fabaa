namespace GalnoNor.Optimizer.Models;

/// <summary>
/// Health levels for battery and devices, from Unknown and NotApplicable up to Attention.
/// </summary>
public enum BatteryDeviceHealthState
{
    Unknown = 0,
    NotApplicable = 1,
    Healthy = 2,
    Observe = 3,
    Attention = 4
}
