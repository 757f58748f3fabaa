/*
 * Loads a maintenance plan result into a bindable item list and three count captions. Apply
 * replaces the whole list and builds each caption from a count and a lowercased
 * StatusPresentationService label looked up by a fixed key.
 */
using System.Collections.ObjectModel;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.ViewModels;

public sealed class MaintenancePageViewModel : AsyncPageViewModel
{
    private readonly StatusPresentationService _status = new();
    /// <summary>
    /// These starting texts show until the first Apply.
    /// </summary>
    private string _summary = "Assessment-backed maintenance plan not loaded.";
    private string _safeAutomaticText = "0 safe automatic";
    private string _reviewOnlyText = "0 review only";
    private string _verifiedText = "0 verified";

    public ObservableCollection<MaintenancePlanItem> PlanItems { get; } = [];

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public string SafeAutomaticText
    {
        get => _safeAutomaticText;
        private set => SetProperty(ref _safeAutomaticText, value);
    }

    public string ReviewOnlyText
    {
        get => _reviewOnlyText;
        private set => SetProperty(ref _reviewOnlyText, value);
    }

    public string VerifiedText
    {
        get => _verifiedText;
        private set => SetProperty(ref _verifiedText, value);
    }

    /// <summary>
    /// Apply does not call CompleteOperation, so IsBusy and StatusText are left as they were.
    /// </summary>
    public void Apply(MaintenanceIntelligenceResult result)
    {
        // Clearing first makes repeated Apply calls replace the items rather than append to them,
        // and the same collection instance stays bound.
        PlanItems.Clear();
        foreach (var item in result.Items)
            PlanItems.Add(item);
        Summary = result.Summary;
        var safePriority = _status.Priority("Recommended").Label.ToLowerInvariant();
        var reviewPriority = _status.Priority("Review").Label.ToLowerInvariant();
        var verifiedOutcome = _status.Verification("Action verified").Label.ToLowerInvariant();
        // For example, a count of 3 with a label of "Recommended" reads "3 recommended safe
        // automatic".
        SafeAutomaticText = $"{result.SafeAutomaticCount} {safePriority} safe automatic";
        ReviewOnlyText = $"{result.ReviewOnlyCount} {reviewPriority} only";
        VerifiedText = $"{result.VerifiedCount} {verifiedOutcome}";
    }
}
