/*
 * Signs and checks a cached SubscriptionState with HMAC-SHA256. The state's fields are joined into
 * one canonical string, hashed with a 32-byte key kept in the Windows PasswordVault, and the
 * Base64 result is compared with the state's CacheIntegrity. The internal constructor lets the key
 * source be swapped.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Windows.Security.Credentials;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class SubscriptionCacheIntegrityService
    {
        private const string CredentialResource = "GalnoNor.Optimizer.SubscriptionCacheIntegrity";
        private const string CredentialUser = "hmac-key";

        private readonly Func<byte[]> _keyProvider;

        public SubscriptionCacheIntegrityService()
            : this(GetOrCreateKey)
        {
        }

        internal SubscriptionCacheIntegrityService(Func<byte[]> keyProvider)
        {
            _keyProvider = keyProvider;
        }

        public string CreateSignature(SubscriptionState state)
        {
            // The key is fetched on every call, so with the default provider each signature reads
            // the vault.
            using var hmac = new HMACSHA256(_keyProvider());
            var bytes = Encoding.UTF8.GetBytes(BuildCanonicalState(state));
            return Convert.ToBase64String(hmac.ComputeHash(bytes));
        }

        public bool Validate(SubscriptionState state)
        {
            if (string.IsNullOrWhiteSpace(state.CacheIntegrity))
            {
                return false;
            }

            try
            {
                // CacheIntegrity is not part of the canonical string, so recomputing over the same
                // state reproduces the signed value. FixedTimeEquals returns false when the
                // lengths differ, and malformed Base64 throws, which the catch turns into false.
                var expected = Convert.FromBase64String(CreateSignature(state));
                var actual = Convert.FromBase64String(state.CacheIntegrity);
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch
            {
                return false;
            }
        }

        private static string BuildCanonicalState(SubscriptionState state)
        {
            // Nulls become "" or 0 and dates become UTC ticks, so a state with null UserId and
            // Email begins with "||". The field order and the separator must stay fixed, because
            // any change invalidates every stored signature.
            return string.Join("|",
                state.UserId ?? string.Empty,
                state.Email ?? string.Empty,
                (int)state.Tier,
                (int)state.Status,
                state.CurrentPeriodStartsUtc?.ToUniversalTime().Ticks ?? 0,
                state.CurrentPeriodEndsUtc?.ToUniversalTime().Ticks ?? 0,
                state.TrialEndsUtc?.ToUniversalTime().Ticks ?? 0,
                state.LastValidatedUtc?.ToUniversalTime().Ticks ?? 0,
                state.OfflineGraceUntilUtc?.ToUniversalTime().Ticks ?? 0,
                state.IsServerVerified ? 1 : 0,
                state.DeviceLimit,
                state.ActiveDeviceCount,
                state.ProviderCustomerId ?? string.Empty,
                state.ProviderSubscriptionId ?? string.Empty);
        }

        private static byte[] GetOrCreateKey()
        {
            var vault = new PasswordVault();

            try
            {
                // Any failure here, such as a missing credential or a password that won't decode,
                // falls to the catch. The catch creates and stores a fresh random key, and states
                // signed with an earlier key then fail Validate.
                var credential = vault.Retrieve(CredentialResource, CredentialUser);
                credential.RetrievePassword();
                return Convert.FromBase64String(credential.Password);
            }
            catch
            {
                var key = RandomNumberGenerator.GetBytes(32);
                var encodedKey = Convert.ToBase64String(key);
                vault.Add(new PasswordCredential(
                    CredentialResource,
                    CredentialUser,
                    encodedKey));
                return key;
            }
        }
    }
}
