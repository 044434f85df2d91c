using Serilog;
using System;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class OfflineActivationCachingService : IOfflineActivationCachingService
    {
        // These names have to stay the same for PROD build, so existing users will still be able to connect offline with no restrictions
        private const string LastOnlineActivationKey = "LastOnlineActivation";
        private const string LastOfflineActivationKey = "LastOfflineActivation";
        private const string CanOfflineActivateKey = "CanOfflineActivate";

        /// <summary>
        /// Every value here is encrypted and decrypted with this salt. If it changes, stored values
        /// fail to decrypt, dates read back as the current time and the flag reads back as true.
        /// </summary>
        private const string EncryptionSalt = "<ENCRYPTION_SALT>";

        private readonly ILogger _logger;

        public OfflineActivationCachingService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Get or set a boolean flag in registry to allow or forbid offline activation. True by default is no key is found.
        /// Setting this flag to false will force the next activation to be online, even if reseting MaximumOfflineTimeSpan.
        /// </summary>
        public bool CanOfflineActivate
        {
            // A missing or unreadable value reads as true.
            get => LoadEncryptedBoolFromRegistry(CanOfflineActivateKey);
            set => SaveEncryptedBoolToRegistry(CanOfflineActivateKey, value);
        }

        /// <summary>
        /// Get the current value of the registry entry for LastOnlineActivationTimestampUtc
        /// </summary>
        /// <returns>The last time for online activation</returns>
        public DateTime LoadLastOnlineActivationTimestampUtc()
        {
            return LoadEncryptedDateTimeUtcFromRegistry(LastOnlineActivationKey);
        }

        /// <summary>
        /// Set a new value for the registry entry of LastOnlineActivationTimestampUtc
        /// </summary>
        /// <param name="timestampUtc">That last activation time</param>
        public void SaveLastOnlineActivationTimestamp(DateTime timestampUtc)
        {
            SaveEncryptedDateTimeToRegistry(LastOnlineActivationKey, timestampUtc);
        }

        /// <summary>
        /// Get the current value of the registry entry for LastOfflineActivationTimestampUtc
        /// </summary>
        /// <returns>The last time for offline activation</returns>
        public DateTime LoadLastOfflineActivationTimestampUtc()
        {
            return LoadEncryptedDateTimeUtcFromRegistry(LastOfflineActivationKey);
        }

        /// <summary>
        /// Set a new value for the registry entry of LastOfflineActivationTimestampUtc
        /// </summary>
        /// <param name="timestampUtc">That last offline activation time</param>
        public void SaveLastOfflineActivationTimestamp(DateTime timestampUtc)
        {
            SaveEncryptedDateTimeToRegistry(LastOfflineActivationKey, timestampUtc);
        }

        /// <summary>
        /// Reset the value for the registry entry of LastOfflineActivationTimestampUtc to 31 days before DateTime.MaxValue.
        /// This triggers offline activation to be blocked, and the agent will connect online on the next activation attempt.
        /// </summary>
        public void ResetLastOfflineActivationTimestamp()
        {
            // MaxValue minus 31 days is 9999-11-30 23:59:59.9999999, stored as "9999-11-30
            // 23:59:59Z". This leaves room to add up to 31 days without exceeding
            // DateTime.MaxValue.
            SaveEncryptedDateTimeToRegistry(LastOfflineActivationKey, DateTime.MaxValue.AddDays(-31));
        }

        private DateTime LoadEncryptedDateTimeUtcFromRegistry(string keyName)
        {
            // Captured before the read. A missing, undecryptable or unparsable value returns this
            // time of call.
            var tnow = DateTime.UtcNow;

            try
            {
                var encryptedTime = RegSettings.GetValue(string.Empty, keyName);
                var time = SensitiveDataEncryptor.Decrypt(encryptedTime, EncryptionSalt);
                // Parses the "u"-format text that SaveEncryptedDateTimeToRegistry writes.
                if (DateTime.TryParse(time, out var value))
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("OfflineActivationCachingService.LoadEncryptedDateTimeUtcFromRegistry() Failed to decrypt. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }

            return tnow;
        }

        private void SaveEncryptedDateTimeToRegistry(string keyName, DateTime timestampUtc)
        {
            try
            {
                // "u" writes "yyyy-MM-dd HH:mm:ssZ" without converting the value, so the caller
                // must pass UTC. Fractional seconds are lost.
                var encryptedTime = SensitiveDataEncryptor.Encrypt(timestampUtc.ToString("u"), EncryptionSalt);
                RegSettings.SetValue(encryptedTime, keyName);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The caller is not told, and the stored value stays as
                // before.
                _logger.Error("OfflineActivationCachingService.SaveEncryptedDateTimeToRegistry() Failed to encrypt. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }
        }

        private bool LoadEncryptedBoolFromRegistry(string keyName)
        {
            try
            {
                var encryptedTime = RegSettings.GetValue(string.Empty, keyName);
                var time = SensitiveDataEncryptor.Decrypt(encryptedTime, EncryptionSalt);
                if (bool.TryParse(time, out var value))
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("OfflineActivationCachingService.LoadEncryptedBoolFromRegistry() Failed to decrypt. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }

            // Default when the key is absent or unreadable.
            return true;
        }

        private void SaveEncryptedBoolToRegistry(string keyName, bool value)
        {
            try
            {
                // Writes "True" or "False". bool.TryParse on load ignores case.
                var encryptedTime = SensitiveDataEncryptor.Encrypt(value.ToString(), EncryptionSalt);
                RegSettings.SetValue(encryptedTime, keyName);
            }
            catch (Exception ex)
            {
                _logger.Error("OfflineActivationCachingService.SaveEncryptedBoolToRegistry() Failed to encrypt. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }
        }
    }
}
