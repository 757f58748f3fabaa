/*
 * Declares the elevated repair and network actions and the notification delivery outcomes.
 * Integrity and Shown are the zero-valued defaults.
 */
namespace GalnoNor.Optimizer.Services;

public enum RepairElevatedAction
{
    Integrity,
    Sfc,
    Dism,
    RepairSequence,
    OnlineRepair,
    NetworkFlushDns,
    NetworkRenewDhcp,
    NetworkResetWinsock,
    NetworkResetTcpIp,
}

public enum GalnoNorNotificationDeliveryStatus
{
    Shown,
    Disabled,
    SeverityFiltered,
    QuietHours,
    Failed,
}
