/*
 * Classifies startup items by keyword and writes a category, impact, recommendation and reason
 * onto each item in place. Each item's name, publisher, command, path and source are joined into
 * one lowercase string and tested against keyword groups in a fixed order. The first group that
 * matches wins, so the order of the checks sets precedence, and items that match nothing fall back
 * to Unknown with "Review Carefully".
 */
using System;
using System.Collections.Generic;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StartupRecommendationService
{
    /// <summary>
    /// Each item is classified on its own, so order and earlier results don't affect later ones.
    /// </summary>
    public void ApplyRecommendations(IEnumerable<StartupItem> items)
    {
        foreach (var item in items)
        {
            ApplyRecommendation(item);
        }
    }

    public void ApplyRecommendation(StartupItem item)
    {
        // A keyword in any one of the combined fields is enough to match.
        var searchText = BuildSearchText(item);

        // Security is checked first, so an entry mentioning both "defender" and "update.exe" is
        // kept enabled as Security rather than marked Updater.
        if (ContainsAny(searchText,
            "securityhealth",
            "windows security",
            "defender",
            "antivirus",
            "anti-virus",
            "malwarebytes",
            "bitdefender",
            "norton",
            "mcafee",
            "eset",
            "sophos",
            "crowdstrike",
            "sentinelone"))
        {
            Set(
                item,
                category: "Security",
                impact: "Medium",
                recommendation: "Keep Enabled",
                reason: "Security software may provide protection or notifications immediately after sign-in.");
            return;
        }

        // This group runs before Desktop Helper, and "dropboxupdate" contains "dropbox", so a
        // Dropbox updater lands here; the later "dropboxupdate" term only applies to text not
        // already caught.
        if (ContainsAny(searchText,
            "onedrive",
            "dropbox",
            "google drive",
            "googledrive",
            "icloud",
            "box drive",
            "syncthing"))
        {
            Set(
                item,
                category: "Cloud Sync",
                impact: "Medium",
                recommendation: "Keep If Used",
                reason: "Keep enabled if you rely on automatic file synchronization. Otherwise, starting it manually can reduce sign-in load.");
            return;
        }

        // "docker" alone already covers "docker desktop".
        if (ContainsAny(searchText,
            "docker desktop",
            "docker",
            "vmware",
            "virtualbox",
            "wsl",
            "android studio",
            "visual studio",
            "jetbrains",
            "rancher desktop"))
        {
            Set(
                item,
                category: "Developer Tool",
                impact: "High",
                recommendation: "Usually Optional",
                reason: "Developer and virtualization tools can use significant memory or background services. Disable startup if you do not need them immediately after sign-in.");
            return;
        }

        // The generic "launcher" term makes any unmatched item whose text contains it a Game
        // Launcher.
        if (ContainsAny(searchText,
            "battle.net",
            "battlenet",
            "steam",
            "epicgames",
            "epic games",
            "riot client",
            "riotclient",
            "ubisoft",
            "uplay",
            "ea app",
            "origin",
            "gog galaxy",
            "launcher"))
        {
            Set(
                item,
                category: "Game Launcher",
                impact: "High",
                recommendation: "Usually Optional",
                reason: "Game launchers normally do not need to start with Windows unless you want automatic updates or immediate access.");
            return;
        }

        if (ContainsAny(searchText,
            "discord",
            "slack",
            "teams",
            "zoom",
            "skype",
            "webex",
            "telegram",
            "whatsapp"))
        {
            Set(
                item,
                category: "Communication",
                impact: "Medium",
                recommendation: "Usually Optional",
                reason: "Communication apps can usually be opened when needed instead of at every Windows sign-in.");
            return;
        }

        // Convenience and companion apps go here, after the communication and launcher groups.
        if (ContainsAny(searchText,
            "grammarly",
            "untapped",
            "companion",
            "spotify",
            "creative cloud",
            "adobecollabsync",
            "acrobat synchronizer",
            "acrobatcollabsync",
            "dropboxupdate",
            "browser assistant"))
        {
            Set(
                item,
                category: "Desktop Helper",
                impact: "Medium",
                recommendation: "Usually Optional",
                reason: "This appears to be a convenience or companion application. It can usually be started manually when needed.");
            return;
        }

        // Printer and scanner helpers are rated Low and kept if used.
        if (ContainsAny(searchText,
            "brother",
            "controlcenter",
            "brmfc",
            "epson",
            "canon",
            "hp smart",
            "hpsys",
            "scanner",
            "printer"))
        {
            Set(
                item,
                category: "Hardware Utility",
                impact: "Low",
                recommendation: "Keep If Used",
                reason: "This appears to support printer, scanner, or hardware features. Keep it if you use those features frequently.");
            return;
        }

        // Same category as the printer group, but the recommendation is "Review" because device
        // tools may provide hotkeys or controls.
        if (ContainsAny(searchText,
            "realtek",
            "audio",
            "touchpad",
            "synaptics",
            "elan",
            "intel graphics",
            "nvidia",
            "amd software",
            "radeon",
            "logitech",
            "razer",
            "corsair",
            "steelseries"))
        {
            Set(
                item,
                category: "Hardware Utility",
                impact: "Low",
                recommendation: "Review",
                reason: "This may provide device controls, hotkeys, tray features, or hardware-specific settings. Review before disabling.");
            return;
        }

        // Updaters are checked late, so an updater belonging to an earlier group, such as a game
        // launcher's, takes that group's category.
        if (ContainsAny(searchText,
            "updater",
            "update.exe",
            "update agent",
            "auto update",
            "autoupdate"))
        {
            Set(
                item,
                category: "Updater",
                impact: "Low",
                recommendation: "Review",
                reason: "This appears to be an update helper. Disabling startup may delay automatic update checks for the associated application.");
            return;
        }

        // Comes after the specific groups, so a Microsoft-published app such as OneDrive or Teams
        // gets its specific category and not this generic one.
        if (ContainsAny(searchText,
            "microsoft corporation",
            "microsoft windows"))
        {
            Set(
                item,
                category: "Microsoft",
                impact: "Unknown",
                recommendation: "Review Carefully",
                reason: "This is a Microsoft-signed startup entry, but GalnoNor has not identified its exact role. Review its purpose before changing it.");
            return;
        }

        // Fallback for any item that matched no group.
        Set(
            item,
            category: "Unknown",
            impact: "Unknown",
            recommendation: "Review Carefully",
            reason: "GalnoNor has not identified this startup item's role with enough confidence. Leave it enabled until its purpose is confirmed.");
    }

    /// <summary>
    /// Overwrites all four fields together, so no value is left over from an earlier
    /// classification.
    /// </summary>
    private static void Set(
        StartupItem item,
        string category,
        string impact,
        string recommendation,
        string reason)
    {
        item.Category = category;
        item.ImpactLevel = impact;
        item.Recommendation = recommendation;
        item.RecommendationReason = reason;
    }

    /// <summary>
    /// string.Join treats null fields as empty, and the single-space separator keeps adjacent
    /// fields from merging into false matches.
    /// </summary>
    private static string BuildSearchText(StartupItem item)
    {
        return string.Join(
            " ",
            item.Name,
            item.Publisher,
            item.Command,
            item.ExecutablePath,
            item.Source)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Stops at the first matching term. Matching is by substring, not whole word, so a term hits
    /// wherever it appears inside a longer word.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms)
    {
        foreach (var term in terms)
        {
            if (value.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
