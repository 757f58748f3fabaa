using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Local regression checks for the Software Updates rules: winget table parsing, source
/// verification, security relevance and "winget show" fields. Nothing is installed or scanned.
/// </summary>
public sealed class SoftwareUpdateRegressionHarnessService
{
    private const string SampleUpgradeTable =
        "Name                 Id                    Version  Available Source\n" +
        "----------------------------------------------------------------------\n" +
        "Mozilla Firefox      Mozilla.Firefox       120.0    121.0     winget\n" +
        "Bitwarden            Bitwarden.Bitwarden   2023.1   2024.2    winget\n" +
        "Vendor Tool          Vendor.VeryLongPack…  1.0      1.1       winget\n" +
        "3 upgrades available.\n";

    private const string SampleShow =
        "Found Mozilla Firefox [Mozilla.Firefox]\n" +
        "Publisher: Mozilla\n" +
        "Publisher Url: https://www.mozilla.org/\n" +
        "Installer:\n" +
        "  Installer Type: exe\n" +
        "  Installer Type: msi\n";

    public SoftwareUpdateRegressionSummary Run()
    {
        var results = new List<SoftwareUpdateRegressionResult>();
        var items = SoftwareUpdateService.ParseUpgradeTable(SampleUpgradeTable);

        Add(results, "Upgrade table rows", items.Count == 3 && items[0].PackageId == "Mozilla.Firefox" && items[0].InstalledVersion == "120.0" && items[0].AvailableVersion == "121.0",
            "Every winget row is read by column and the footer line is not taken for a row.");
        Add(results, "Recognized source is verified", items.Count > 0 && items[0].SourceVerified,
            "Rows from the winget source with a full package id count as verified.");
        Add(results, "Truncated id is not verified", items.Count == 3 && !items[2].SourceVerified,
            "A package id cut short with … cannot be targeted exactly and stays unverified.");
        Add(results, "Empty output lists nothing", SoftwareUpdateService.ParseUpgradeTable(string.Empty).Count == 0,
            "No winget output must never produce update rows.");
        Add(results, "Security relevance", SoftwareUpdateService.ClassifySecurityRelevance("Bitwarden.Bitwarden", "Bitwarden") == SoftwareUpdateSecurityRelevance.High
            && SoftwareUpdateService.ClassifySecurityRelevance("Mozilla.Firefox", "Mozilla Firefox") == SoftwareUpdateSecurityRelevance.Moderate
            && SoftwareUpdateService.ClassifySecurityRelevance("Contoso.Notes", "Contoso Notes") == SoftwareUpdateSecurityRelevance.Unknown,
            "Credential software is High, internet-facing software Moderate, anything else Unknown (not assumed urgent).");

        var fields = SoftwareUpdateService.ParseShowFields(SampleShow);
        Add(results, "winget show fields", fields.GetValueOrDefault("Publisher") == "Mozilla"
            && fields.GetValueOrDefault("Publisher Url") == "https://www.mozilla.org/"
            && fields.GetValueOrDefault("Installer Type") == "exe"
            && !fields.ContainsKey("Installer"),
            "Key: value lines are read, the first value of a key wins and headings without a value are skipped.");

        return new SoftwareUpdateRegressionSummary
        {
            Results = results,
            PassedCount = results.Count(result => result.Passed),
            TotalCount = results.Count
        };
    }

    private static void Add(ICollection<SoftwareUpdateRegressionResult> results, string name, bool passed, string detail)
        => results.Add(new SoftwareUpdateRegressionResult { Name = name, Passed = passed, Detail = detail });
}
