using System.Reflection;
using System.Runtime.CompilerServices;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// Test-host setup for Linux: the first WinRT call creates CsWinRT's WinRTModule, whose constructor
/// and finalizer call COM's MTA functions, which do not exist here; its finalizer would then crash the
/// test host. The app's own code already catches the WinRT failures it meets; this only installs a
/// module object that has no COM cookie and no finalizer, so activation fails as a plain exception.
/// </summary>
internal static class WinRtTestHost
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var moduleType = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule");
        var instanceField = moduleType?.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
        if (moduleType is null || instanceField is null)
        {
            return;
        }

        var module = RuntimeHelpers.GetUninitializedObject(moduleType);
        GC.SuppressFinalize(module);
        instanceField.SetValue(null, module);
    }
}
