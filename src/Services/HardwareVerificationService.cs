/*
 * Keeps one hardware verification profile per machine in a JSON file under the user's local
 * application data folder, and ties it to a SHA-256 fingerprint of the current hardware inventory.
 * LoadForInventory returns the stored profile only when its fingerprint matches the inventory
 * given; otherwise it returns a fresh profile stamped with the new fingerprint, so confirmations
 * recorded on other hardware are not reused. SaveForInventory restamps the fingerprint and time
 * before writing, so the stored fingerprint reflects the inventory passed at save time. The
 * fingerprint is built from normalized, sorted hardware fields, so letter case, surrounding spaces
 * and enumeration order do not change it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class HardwareVerificationService
{
    /// <summary>
    /// Case-insensitive property matching lets a file load even when its property casing differs
    /// from the model, and indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _filePath;

    /// <summary>
    /// The state folder is created up front so later writes need not check for it; CreateDirectory
    /// does nothing when the folder already exists.
    /// </summary>
    public HardwareVerificationService()
    {
        var stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor East Texas",
            "GalnoNor PC Optimizer");

        Directory.CreateDirectory(stateDirectory);
        _filePath = Path.Combine(stateDirectory, "hardware-verification.json");
    }

    /// <summary>
    /// What the advisor pipeline does by itself and what it leaves to a person.
    /// </summary>
    public IReadOnlyList<string> GetAutomationSplitSummary() => new[]
    {
        "Automatic: reads this PC's hardware inventory and measured performance history.",
        "Automatic: searches configured official manufacturer domains and extracts structured fact suggestions.",
        "Automatic: marks a human confirmation stale when the official source content hash changes.",
        "Human: verifies physical fit, connectors, support lists and BIOS requirements, and maps each fact to a requirement."
    };

    /// <summary>
    /// The limits of every advisor outcome.
    /// </summary>
    public IReadOnlyList<string> GetOutcomeBoundaryStatements() => new[]
    {
        "A compatible-for-review verdict is not a compatibility guarantee.",
        "Search snippets and extracted facts are never compatibility proof on their own.",
        "GalnoNor never buys, installs or changes hardware or system settings."
    };

    public HardwareVerificationProfile LoadForInventory(SystemInformationResult inventory)
    {
        var fingerprint = BuildHardwareFingerprint(inventory);
        var profile = Load();

        // Any fingerprint mismatch discards the stored profile and returns a new one; nothing is
        // written until SaveForInventory is called.
        if (!string.Equals(profile.HardwareFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return new HardwareVerificationProfile
            {
                HardwareFingerprint = fingerprint,
                UpdatedAt = DateTimeOffset.Now
            };
        }

        return profile;
    }

    public void SaveForInventory(SystemInformationResult inventory, HardwareVerificationProfile profile)
    {
        profile.HardwareFingerprint = BuildHardwareFingerprint(inventory);
        profile.UpdatedAt = DateTimeOffset.Now;

        var json = JsonSerializer.Serialize(profile, JsonOptions);
        // The profile is written to a sibling .tmp file and then moved over the target, so an
        // interrupted write leaves the previous file in place instead of a truncated one.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Read errors, parse errors and a JSON null all produce a default profile, so loading does not
    /// throw.
    /// </summary>
    private HardwareVerificationProfile Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new HardwareVerificationProfile();
            }

            var json = File.ReadAllText(_filePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<HardwareVerificationProfile>(json, JsonOptions) ?? new HardwareVerificationProfile();
        }
        catch
        {
            return new HardwareVerificationProfile();
        }
    }

    private static string BuildHardwareFingerprint(SystemInformationResult inventory)
    {
        // Each memory module becomes a manufacturer:part:capacity string, and the strings are
        // sorted case-insensitively, so the same modules reported in a different slot order give
        // the same fingerprint.
        var memoryPart = string.Join(
            "|",
            inventory.MemoryModules
                .Select(item => $"{Normalize(item.Manufacturer)}:{Normalize(item.PartNumber)}:{item.CapacityBytes}")
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase));

        var gpuPart = string.Join(
            "|",
            inventory.GraphicsAdapters
                .Select(item => Normalize(item.Name))
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase));

        // A BIOS update, a different system disk or a changed GPU list changes this text and
        // therefore the hash, which makes LoadForInventory ignore the saved profile.
        var raw = string.Join(
            "||",
            Normalize(inventory.Manufacturer),
            Normalize(inventory.Model),
            Normalize(inventory.BaseboardManufacturer),
            Normalize(inventory.BaseboardProduct),
            Normalize(inventory.ProcessorName),
            Normalize(inventory.BiosVersion),
            memoryPart,
            inventory.SystemDiskMapping.DiskNumber.ToString(),
            Normalize(inventory.SystemDiskMapping.FriendlyName),
            inventory.SystemDiskMapping.SizeBytes.ToString(),
            gpuPart);

        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    private static string Normalize(string? value)
    {
        // Null, empty and whitespace-only values all become empty text; other values are trimmed
        // and upper-cased with invariant rules, so " abc " and "ABC" contribute the same text to
        // the fingerprint.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }
}
