/*
 * Classification labels for running processes: who published the process, where its file lives,
 * and what kind of app it is for performance views. Unknown is 0 in all three enums, so an unset
 * field reads as Unknown.
 */
namespace GalnoNor.Optimizer.Models;

public enum ProcessClassificationKind
{
    Unknown = 0,
    GalnoNor = 1,
    WindowsSystem = 2,
    MicrosoftApplication = 3,
    ThirdPartyApplication = 4,
    ApplicationPublisherUnknown = 5
}

public enum ProcessLocationKind
{
    Unknown = 0,
    WindowsDirectory = 1,
    ProgramFiles = 2,
    UserProfile = 3,
    AppData = 4,
    TemporaryDirectory = 5,
    Other = 6
}

public enum PerformanceAppTypeKind
{
    Unknown = 0,
    GalnoNor = 1,
    WindowsSystem = 2,
    BrowserOrWebRuntime = 3,
    GameOrLauncher = 4,
    BackgroundUtility = 5,
    StartupApplication = 6,
    MicrosoftApplication = 7,
    ThirdPartyApplication = 8
}
