using System.Runtime.CompilerServices;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// Tests that set process-wide environment variables (HOME, XDG_DATA_HOME, TMPDIR,
/// GALNONOR_BACKEND_URL) share this collection, so they run alone, after the parallel collections.
/// </summary>
[CollectionDefinition(nameof(ProcessEnvironmentCollection), DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection
{
    /// <summary>
    /// On Linux LocalApplicationData is XDG_DATA_HOME, read on every call. Pointing it at a temp
    /// folder before any test runs keeps the services' files, the app-wide instances' state and the
    /// diagnostic log out of the user's profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        if (OperatingSystem.IsLinux())
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("galnonor-data").FullName);
        }
    }
}
