/*
 * Holds fixed tray policy values: close-to-tray always reports true, with one-minute and
 * five-minute refresh intervals.
 */
using System;

namespace GalnoNor.Optimizer.Services;

public static class TrayLifecyclePolicyService
{
    public static bool CloseToTrayEnabled => true;

    public static TimeSpan ForegroundTrayRefreshInterval { get; } = TimeSpan.FromMinutes(1);

    public static TimeSpan BackgroundTrayRefreshInterval { get; } = TimeSpan.FromMinutes(5);
}
