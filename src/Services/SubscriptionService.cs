/*
 * Keeps the app's single in-memory subscription state and persists it as indented JSON under the
 * user's local application data folder. InitializeAsync loads and checks the cached file once,
 * ApplyServerStateAsync stores a server state as verified and signed, and ResetToFreeAsync returns
 * to Free. A one-slot semaphore lets only one of these run at a time. Both writers raise
 * SubscriptionChanged after releasing it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class SubscriptionService
    {
        private static readonly Lazy<SubscriptionService> LazyInstance =
            new(() => new SubscriptionService());

        public static SubscriptionService Instance => LazyInstance.Value;

        public event EventHandler<SubscriptionState>? SubscriptionChanged;

        /// <summary>
        /// A count of 1 makes this an async mutual-exclusion lock. It is not reentrant, so code
        /// that holds it must not call another gated method.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly string _stateDirectory;
        private readonly string _statePath;
        private readonly SubscriptionCacheIntegrityService _integrityService = new();

        /// <summary>
        /// Starts as Free, so CurrentState has a value before InitializeAsync runs.
        /// </summary>
        private SubscriptionState _state = SubscriptionState.CreateFree();
        private bool _initialized;

        private SubscriptionService()
        {
            _stateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalnoNor",
                "Optimizer");

            _statePath = Path.Combine(_stateDirectory, "subscription-state.json");
        }

        public SubscriptionState CurrentState => _state.Clone();

        public async Task InitializeAsync()
        {
            await _gate.WaitAsync();

            try
            {
                // Checked under the gate, so concurrent callers load the file only once and later
                // calls return immediately.
                if (_initialized)
                {
                    return;
                }

                Directory.CreateDirectory(_stateDirectory);

                // On first run a Free state is written so the file exists next time. If that write
                // throws, _initialized stays false and a later call tries again.
                if (!File.Exists(_statePath))
                {
                    _state = SubscriptionState.CreateFree();
                    await SaveStateInternalAsync();
                    _initialized = true;
                    return;
                }

                try
                {
                    var json = await File.ReadAllTextAsync(_statePath);
                    var loaded = JsonSerializer.Deserialize<SubscriptionState>(json);

                    // A file holding JSON null deserializes to null and becomes Free. Any read or
                    // parse error is caught below and also yields Free, without rewriting the
                    // file.
                    _state = loaded ?? SubscriptionState.CreateFree();
                    NormalizeState();

                    // Only a cache that claims verification or a paid tier must carry a valid
                    // signature; a plain Free cache is accepted as it is.
                    if (_state.IsServerVerified || _state.Tier != SubscriptionTier.Free)
                    {
                        if (!_integrityService.Validate(_state))
                        {
                            GalnoNorDiagnosticLogService.LogInfo(
                                "Subscription.CacheIntegrity",
                                "Cached subscription state failed integrity validation; falling back to Free until the server refreshes it.");
                            _state = SubscriptionState.CreateFree();
                        }
                    }
                }
                catch (Exception ex)
                {
                    GalnoNorDiagnosticLogService.LogException("Subscription.Load", ex);
                    _state = SubscriptionState.CreateFree();
                }

                _initialized = true;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task ApplyServerStateAsync(SubscriptionState serverState)
        {
            if (serverState is null)
            {
                throw new ArgumentNullException(nameof(serverState));
            }

            await _gate.WaitAsync();

            try
            {
                _state = serverState.Clone();
                _state.IsServerVerified = true;
                _state.LastValidatedUtc = DateTime.UtcNow;

                if (string.IsNullOrWhiteSpace(_state.Source))
                {
                    _state.Source = "Server";
                }

                NormalizeState();
                // The signature is created after every field is final, including the normalized
                // values, so it matches what is written and what InitializeAsync later validates.
                _state.CacheIntegrity = _integrityService.CreateSignature(_state);
                await SaveStateInternalAsync();
            }
            finally
            {
                _gate.Release();
            }

            // Raised outside the gate, so handlers can call back into this service without waiting
            // on a lock that is still held.
            RaiseSubscriptionChanged();
        }

        public async Task ResetToFreeAsync()
        {
            await _gate.WaitAsync();

            try
            {
                _state = SubscriptionState.CreateFree();
                await SaveStateInternalAsync();
            }
            finally
            {
                _gate.Release();
            }

            RaiseSubscriptionChanged();
        }

        private void NormalizeState()
        {
            // A Free tier carries no billing dates and always gets status Free.
            if (_state.Tier == SubscriptionTier.Free)
            {
                _state.Status = SubscriptionStatus.Free;
                _state.CurrentPeriodStartsUtc = null;
                _state.CurrentPeriodEndsUtc = null;
                _state.TrialEndsUtc = null;
            }

            // DeviceLimit is kept at least 1 and ActiveDeviceCount at least 0, so a stored limit
            // of 0 becomes 1.
            if (_state.DeviceLimit < 1)
            {
                _state.DeviceLimit = 1;
            }

            if (_state.ActiveDeviceCount < 0)
            {
                _state.ActiveDeviceCount = 0;
            }
        }

        private async Task SaveStateInternalAsync()
        {
            Directory.CreateDirectory(_stateDirectory);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            var json = JsonSerializer.Serialize(_state, options);
            var tempPath = _statePath + ".tmp";

            // Writing to a .tmp file and then moving it over the target replaces the state file
            // only after the full text has been written.
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, _statePath, overwrite: true);
        }

        private void RaiseSubscriptionChanged()
        {
            SubscriptionChanged?.Invoke(this, CurrentState);
        }
    }
}
