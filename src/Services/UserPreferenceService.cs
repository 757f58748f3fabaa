/*
 * Keeps one process-wide copy of the user's onboarding, analytics and experience-mode preferences,
 * read lazily from a JSON file under the local application-data folder. Every getter first calls
 * EnsureLoaded, which reads the file once and then relies on a flag so later reads use the
 * in-memory state. Each setter takes the one-slot semaphore, loads if needed, changes the state
 * and writes it back through a temporary file that is then moved over the real one.
 * SetExperienceModeAsync raises ExperienceModeChanged only after the semaphore is released.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class UserPreferenceService
    {
        /// <summary>
        /// Lazy with its default thread-safety mode runs the private constructor once, on the first
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<UserPreferenceService> LazyInstance = new(() => new UserPreferenceService());
        /// <summary>
        /// Serializes the async setters so two change-and-save sequences cannot interleave; the
        /// getters and EnsureLoaded do not take it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly string _path;
        /// <summary>
        /// Set by EnsureLoaded even when the file is missing or unreadable, so a failed load is not
        /// retried for the life of the process.
        /// </summary>
        private bool _loaded;
        private UserPreferenceState _state = new();

        private UserPreferenceService()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
            _path = Path.Combine(root, "user-preferences.json");
        }

        public static UserPreferenceService Instance => LazyInstance.Value;

        public event EventHandler? ExperienceModeChanged;

        public UserPreferenceState Current
        {
            get
            {
                EnsureLoaded();
                // Returns a field-by-field copy so callers cannot change the cached state; a
                // property added to UserPreferenceState must also be copied here or callers will
                // see its default.
                return new UserPreferenceState
                {
                    SchemaVersion = _state.SchemaVersion,
                    OnboardingCompleted = _state.OnboardingCompleted,
                    AnalyticsEnabled = _state.AnalyticsEnabled,
                    OnboardingCompletedAt = _state.OnboardingCompletedAt,
                    OnboardingVersion = _state.OnboardingVersion,
                    ExperienceMode = _state.ExperienceMode,
                    ExperienceModeSelected = _state.ExperienceModeSelected
                };
            }
        }

        public bool ShouldShowOnboarding
        {
            get
            {
                EnsureLoaded();
                return !_state.OnboardingCompleted;
            }
        }

        public bool AnalyticsEnabled
        {
            get
            {
                EnsureLoaded();
                return _state.AnalyticsEnabled;
            }
        }

        public ExperienceMode ExperienceMode
        {
            get
            {
                EnsureLoaded();
                return _state.ExperienceMode;
            }
        }

        public bool ExperienceModeSelected
        {
            get
            {
                EnsureLoaded();
                return _state.ExperienceModeSelected;
            }
        }

        public void EnsureLoaded()
        {
            if (_loaded)
                return;

            try
            {
                if (File.Exists(_path))
                {
                    var json = File.ReadAllText(_path);
                    // A file holding JSON null deserializes to null and falls back to defaults;
                    // malformed JSON throws and is handled by the catch below.
                    _state = JsonSerializer.Deserialize<UserPreferenceState>(json) ?? new UserPreferenceState();
                    // Raises any lower schema number to 2, so a file saying 1 is treated as 2 in
                    // memory and written as 2 on the next save.
                    _state.SchemaVersion = Math.Max(2, _state.SchemaVersion);
                    // The serializer accepts any number for an enum, so a stored value such as 99
                    // is reset to Beginner here.
                    if (!Enum.IsDefined(typeof(ExperienceMode), _state.ExperienceMode))
                        _state.ExperienceMode = ExperienceMode.Beginner;
                }
            }
            catch (Exception ex)
            {
                // Defaults replace the unreadable state and loading is still marked done, so the
                // next save overwrites the unreadable file.
                _state = new UserPreferenceState();
                GalnoNorDiagnosticLogService.LogException("Preferences.Load", ex, null);
            }

            _loaded = true;
        }

        public async Task SetAnalyticsEnabledAsync(bool enabled)
        {
            await _gate.WaitAsync();
            try
            {
                EnsureLoaded();
                _state.AnalyticsEnabled = enabled;
                await SaveInternalAsync();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task SetExperienceModeAsync(ExperienceMode mode)
        {
            await _gate.WaitAsync();
            bool changed;
            try
            {
                EnsureLoaded();
                // Counts as a change when the mode differs or when no mode was chosen yet, so
                // re-picking the current mode after ResetOnboardingAsync still raises the event.
                changed = _state.ExperienceMode != mode || !_state.ExperienceModeSelected;
                _state.ExperienceMode = mode;
                _state.ExperienceModeSelected = true;
                await SaveInternalAsync();
            }
            finally
            {
                _gate.Release();
            }

            // Raised outside the lock so a handler that calls another setter does not wait on a
            // semaphore this call still holds; a failed save throws before reaching here, so no
            // event fires.
            if (changed)
                ExperienceModeChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task CompleteOnboardingAsync(string version)
        {
            await _gate.WaitAsync();
            try
            {
                EnsureLoaded();
                _state.OnboardingCompleted = true;
                _state.OnboardingCompletedAt = DateTimeOffset.Now;
                // A null version is stored as an empty string.
                _state.OnboardingVersion = version ?? string.Empty;
                await SaveInternalAsync();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task ResetOnboardingAsync()
        {
            await _gate.WaitAsync();
            try
            {
                EnsureLoaded();
                _state.OnboardingCompleted = false;
                _state.OnboardingCompletedAt = null;
                _state.OnboardingVersion = string.Empty;
                // Clears only the selection flag and keeps the mode value, so the next
                // SetExperienceModeAsync raises the event even for the same mode.
                _state.ExperienceModeSelected = false;
                await SaveInternalAsync();
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task SaveInternalAsync()
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Writing to a side file and then moving it over the target means an interrupted write
            // leaves the previous file intact instead of a truncated one.
            var temp = _path + ".tmp";
            var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, _path, overwrite: true);
        }
    }
}
