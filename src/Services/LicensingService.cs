/*
 * Decides whether the application may run, either under a paid license key or under a time-limited
 * trial, by posting JSON to two remote endpoints and keeping an encrypted per-user copy of the
 * outcome on disk. Each server call sends a hardware hash from GetHardwareId, reads the reply into
 * LicenseResponse, and on success rewrites the LocalLicenseData file through SaveLocalLicense.
 * IsValidLicenseAsync chains these steps: it first rejects a clock earlier than the stored last
 * run time, then re-checks a saved key, and then falls back to the trial check and to offline
 * rules. The outcome is published through static members, so all instances share the trial flags
 * and CurrentLicense, and setting CurrentLicense raises OnLicenseUpdated.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Management;

namespace DalmeRex.Services
{
    /// <summary>
    /// The instance methods keep no instance fields. All shared state lives in static members, so
    /// every instance sees changes made through any other.
    /// </summary>
    public class LicensingService
    {
        /// <summary>
        /// ActivateAsync uses this endpoint. CheckTrialAsync and RegisterTrialAsync both use the
        /// trial endpoint below.
        /// </summary>
        private const string API_URL = "https://app.licensing.example/api/activate.php";
        private const string TRIAL_API_URL = "https://app.licensing.example/api/trial.php";
        
        // Local License File Path
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalmeRex", "license.dat");

        /// <summary>
        /// Both endpoints reply in this shape, and the class also builds one locally to publish an
        /// active trial as CurrentLicense. The attributes map the server's snake_case field names
        /// onto these properties.
        /// </summary>
        public class LicenseResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("status")]
            public string Status { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("academy")]
            public string Academy { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("is_support_active")]
            public bool IsSupportActive { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("is_lifetime")]
            public bool IsLifetime { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("support_expiry")]
            public string SupportExpiry { get; set; } = "";
            /// <summary>
            /// This is the only string property without an empty default, so it stays null when the
            /// server omits the field.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("license_expiry")]
            public string LicenseExpiry { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("start_date")]
            public string StartDate { get; set; } = "";
            /// <summary>
            /// The server's count of trial seconds left; an active or registered trial copies it
            /// into TrialRemainingSeconds.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("remaining_seconds")]
            public double RemainingSeconds { get; set; }
            /// <summary>
            /// In CheckTrialAsync, a positive value here replaces DefaultTrialDays; zero or a
            /// missing field leaves the current default.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("trial_days")]
            public int TrialDays { get; set; }
            // New fields for registration response
            [System.Text.Json.Serialization.JsonPropertyName("academy_name")]
            public string AcademyName { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("customer_phone")]
            public string CustomerPhone { get; set; } = "";
        }

        // Static state for Trial Mode
        public static bool IsInTrialMode { get; set; } = false;
        /// <summary>
        /// Online, this comes from the server reply. Offline, it is the stored start date plus the
        /// duration, minus now. Deactivate and an ended trial reset it to 0.
        /// </summary>
        public static double TrialRemainingSeconds { get; set; } = 0;
        /// <summary>
        /// Starts at 3 and changes only when a trial check returns a positive trial_days.
        /// </summary>
        public static int DefaultTrialDays { get; set; } = 3;

        // Current license info
        private static LicenseResponse? _currentLicense;

        /// <summary>
        /// Every assignment raises OnLicenseUpdated synchronously on the caller's thread, including
        /// null from Deactivate and a repeat of the same value.
        /// </summary>
        public static LicenseResponse? CurrentLicense
        {
            get => _currentLicense;
            set
            {
                _currentLicense = value;
                OnLicenseUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Because the event is static, subscribers stay attached for all service instances until
        /// they unsubscribe.
        /// </summary>
        public static event System.Action? OnLicenseUpdated;

        // --- Encryption Helpers ---

        private byte[] Protect(byte[] data)
        {
            // Uses DPAPI with CurrentUser scope and no extra entropy, so another Windows user
            // account cannot decrypt the saved file.
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        private byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }

        // --- Local Storage ---

        private void SaveLocalLicense(LocalLicenseData data)
        {
            // Any failure in serializing, encrypting or writing is swallowed. Callers cannot tell
            // whether the file changed, so the static state can differ from what is on disk.
            try
            {
                var json = JsonSerializer.Serialize(data);
                var bytes = Encoding.UTF8.GetBytes(json);
                var encrypted = Protect(bytes);
                
                // The directory is created first because File.WriteAllBytes fails when it is
                // missing. The write then replaces any earlier file whole.
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
                File.WriteAllBytes(LicensePath, encrypted);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Returns null when there is no file, when reading fails, or when the content is neither
        /// protected JSON nor a plausible plain key.
        /// </summary>
        private LocalLicenseData? LoadLocalLicense()
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                
                var encrypted = File.ReadAllBytes(LicensePath);
                // A CryptographicException from Unprotect means the bytes are not DPAPI data, so
                // the file is read again as plain text.
                try
                {
                    // 1. Try Decrypting (New Format)
                    var data = Unprotect(encrypted);
                    var json = Encoding.UTF8.GetString(data);
                    // A JSON parse error here is not a CryptographicException, so it reaches the
                    // outer catch and the method returns null.
                    return JsonSerializer.Deserialize<LocalLicenseData>(json);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // 2. Fallback: Try Reading as Plain Text (Old Format - License Key Only)
                    var rawText = File.ReadAllText(LicensePath).Trim();
                    
                    // Simple validation to check if it's a license key
                    if (!string.IsNullOrEmpty(rawText) && rawText.Length >= 10 && !rawText.Contains("{"))
                    {
                         // It's probably a raw key string
                         var migratedData = new LocalLicenseData
                         {
                             LicenseKey = rawText,
                             HardwareId = GetHardwareId(), // Assume current PC since we can't be sure
                             LastOnlineCheck = DateTime.MinValue, // Force check
                             LastRunTime = DateTime.Now
                         };
                         
                         // 3. Migrate: Re-save as encrypted JSON (Auto-Upgrade)
                         SaveLocalLicense(migratedData);
                         // The migrated record sets LastOnlineCheck to DateTime.MinValue. This
                         // makes daysOffline in IsValidLicenseAsync enormous, so offline grace
                         // cannot apply until one online check succeeds.
                         return migratedData;
                    }
                    
                    // Text that is empty, shorter than 10 characters or contains a brace is not
                    // taken as a key, and the machine is treated as having no saved license.
                    return null; // Unrecognized format
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the first processor's ProcessorId, the first physical-media serial and a fixed
        /// salt, then hashes the result with SHA-256. The same id comes back as long as WMI reports
        /// the same first values. If any WMI step throws, the result becomes a prefix plus the
        /// machine name.
        /// </summary>
        public string GetHardwareId()
        {
            try
            {
                // 1. Get CPU ID (More stable than SerialNumber/BaseBoard)
                string cpuId = "";
                using (var mc = new System.Management.ManagementClass("win32_processor"))
                {
                    foreach (var mo in mc.GetInstances())
                    {
                        // If ProcessorId is null, calling ToString on its Value throws, and the
                        // whole method goes to the machine-name branch.
                        cpuId = mo.Properties["ProcessorId"].Value.ToString() ?? "";
                        break;
                    }
                }

                // 2. Get Hard Disk Serial Number (Physical Media typically is firmware serial, stable)
                string diskSerial = "";
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMedia"))
                {
                    foreach (var wmi in searcher.Get())
                    {
                        // Unlike the CPU value, a missing serial is accepted as an empty string.
                        // Trimming keeps padding spaces out of the hash.
                        diskSerial = wmi["SerialNumber"]?.ToString()?.Trim() ?? "";
                        // Often has spaces, but usually consistent. 
                        // Best to take first one found which is usually the main drive.
                        break; 
                    }
                }

                // Combine stable elements (Removed Environment.MachineName which is user configurable)
                string raw = cpuId + diskSerial + "SYRARA_SALT";
                
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(raw);
                    byte[] hash = sha.ComputeHash(bytes);
                    // BitConverter gives text such as "A1-0F"; dropping the dashes and lowercasing
                    // turns the 32-byte hash into 64 hex characters.
                    return BitConverter.ToString(hash).Replace("-", "").ToLower();
                }
            }
            catch
            {
                 // Fallback if WMI fails completely (unlikely)
                 return "GENERIC_HWID_" + Environment.MachineName;
            }
        }

        // --- Trial Methods (3-day trial with HWID) ---

        public async Task<LicenseResponse> CheckTrialAsync()
        {
            // Any exception, such as a network failure or a body that isn't JSON, becomes Status
            // connection_error. IsValidLicenseAsync reads that status as being offline.
            try
            {
                using var client = new HttpClient();
                var request = new { action = "check", hwid = GetHardwareId() };
                
                var response = await client.PostAsJsonAsync(TRIAL_API_URL, request);
                var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();
                
                if (result != null)
                {
                    // Capture server-defined default duration
                    if (result.TrialDays > 0)
                    {
                        // For example, a reply with trial_days 7 sets the default to 7, while a
                        // reply with 0 keeps the previous value.
                        DefaultTrialDays = result.TrialDays;
                    }

                    // Update local status
                    var localData = LoadLocalLicense() ?? new LocalLicenseData
                    {
                        HardwareId = GetHardwareId(),
                        LastRunTime = DateTime.Now
                    };

                    // Statuses are compared exactly. Any status not listed here leaves both the
                    // file and the static state unchanged.
                    if (result.Status == "active")
                    {
                        IsInTrialMode = true;
                        TrialRemainingSeconds = result.RemainingSeconds;
                        localData.IsTrial = true;
                        // If start_date cannot be parsed, the start becomes now, and the offline
                        // countdown in IsValidLicenseAsync restarts from this moment.
                        localData.TrialStartDate = DateTime.TryParse(result.StartDate, out var startDate) ? startDate : DateTime.Now;
                        // Stored as sent, even when it is 0. Offline validity is TrialStartDate
                        // plus this many days, so 0 ends the trial offline at its start.
                        localData.TrialDurationDays = result.TrialDays; // Store actual trial duration from server
                        localData.TrialAcademyName = result.AcademyName;
                        localData.TrialPhone = result.CustomerPhone;
                        localData.LastOnlineCheck = DateTime.Now;
                        localData.LastRunTime = DateTime.Now;
                        SaveLocalLicense(localData);
                        
                        // A locally built success reply is published so that code watching
                        // CurrentLicense treats the trial as licensed. The event fires on every
                        // active check.
                        CurrentLicense = new LicenseResponse { Status = "success", Academy = result.AcademyName, IsSupportActive = false, IsLifetime = false, LicenseExpiry = "فترة تجريبية" };
                    }
                    else if (result.Status == "expired" || result.Status == "blocked" || result.Status == "not_registered")
                    {
                        IsInTrialMode = false;
                        TrialRemainingSeconds = 0;
                        localData.IsTrial = false;
                        localData.TrialStartDate = null;
                        // Only the trial fields are cleared. A loaded record keeps its LicenseKey
                        // and other saved fields when it is written back.
                        SaveLocalLicense(localData);

                        // Do NOT clear CurrentLicense if we have a valid product key (Advanced mode)
                        // The CheckTrialAsync runs in background and shouldn't kill the session
                    }
                }

                // A literal null JSON body yields an error status rather than connection_error.
                return result ?? new LicenseResponse { Status = "error", Message = "Null Response" };
            }
            catch (Exception ex)
            {
                return new LicenseResponse { Status = "connection_error", Message = ex.Message };
            }
        }

        /// <summary>
        /// Registers this machine's hardware id with an academy name and a phone number. Any server
        /// status other than success or active is returned as-is, with no local change.
        /// </summary>
        public async Task<LicenseResponse> RegisterTrialAsync(string academyName, string phone)
        {
            try
            {
                using var client = new HttpClient();
                var request = new 
                { 
                    action = "register", 
                    hwid = GetHardwareId(),
                    academy_name = academyName,
                    phone = phone
                };
                
                var response = await client.PostAsJsonAsync(TRIAL_API_URL, request);
                var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();
                
                // Active is accepted alongside success, so registering a machine that already has
                // a running trial still sets up trial mode locally.
                if (result != null && (result.Status == "success" || result.Status == "active"))
                {
                    IsInTrialMode = true;
                    TrialRemainingSeconds = result.RemainingSeconds; // Server returns actual registered duration
                    
                    var localData = LoadLocalLicense() ?? new LocalLicenseData
                    {
                        HardwareId = GetHardwareId(),
                        LastRunTime = DateTime.Now
                    };
                    localData.IsTrial = true;
                    localData.TrialStartDate = DateTime.TryParse(result.StartDate, out var startDate) ? startDate : DateTime.Now;
                    localData.TrialDurationDays = result.TrialDays; // Store actual trial duration from server
                    localData.TrialAcademyName = result.AcademyName;
                    localData.TrialPhone = result.CustomerPhone;
                    localData.LastOnlineCheck = DateTime.Now;
                    localData.LastRunTime = DateTime.Now;
                    SaveLocalLicense(localData);
                    
                    CurrentLicense = new LicenseResponse { Status = "success", Academy = result.AcademyName, IsSupportActive = false, IsLifetime = false, LicenseExpiry = "فترة تجريبية" };
                }

                return result ?? new LicenseResponse { Status = "error", Message = "Null Response" };
            }
            catch (Exception ex)
            {
                return new LicenseResponse { Status = "connection_error", Message = ex.Message };
            }
        }

        /// <summary>
        /// The bind flag is sent as bind_device 1 or 0. IsValidLicenseAsync passes false when
        /// re-checking a key it already holds.
        /// </summary>
        public async Task<LicenseResponse> ActivateAsync(string licenseKey, bool bind = true)
        {
            try
            {
                using var client = new HttpClient();
                var request = new 
                { 
                    key = licenseKey, 
                    hwid = GetHardwareId(),
                    bind_device = bind ? 1 : 0
                };
                
                var response = await client.PostAsJsonAsync(API_URL, request);
                var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();

                // On success, the local record is built fresh, which drops any stored trial
                // fields.
                if (result?.Status == "success")
                {
                    CurrentLicense = result; // Updates static variable and triggers event
                    IsInTrialMode = false; // Reset trial mode since license is valid
                    
                    // Save encrypted locally
                    var localData = new LocalLicenseData
                    {
                        LicenseKey = licenseKey,
                        HardwareId = GetHardwareId(),
                        LastOnlineCheck = DateTime.Now,
                        LastRunTime = DateTime.Now,
                        IsTrial = false
                    };
                    SaveLocalLicense(localData);

                    return result;
                }
                else if (result?.Status == "reset_required")
                {
                    // Deactivate deletes the local file and clears the shared state before the
                    // reply is returned to the caller.
                    Deactivate(); 
                    return result;
                }

                return result ?? new LicenseResponse { Status = "error", Message = "Null Response" };
            }
            catch (Exception ex)
            {
                // Unlike the trial methods, the message gets a prefix, but the status is the same
                // connection_error that IsValidLicenseAsync checks for.
                return new LicenseResponse { Status = "connection_error", Message = "Connection Error: " + ex.Message };
            }
        }

        /// <summary>
        /// A stored key takes priority. A trial without a key gives "TRIAL-" plus the hardware id,
        /// and anything else gives null.
        /// </summary>
        public string? GetSavedKey()
        {
            var data = LoadLocalLicense();
            if (data == null) return null;

            if (!string.IsNullOrEmpty(data.LicenseKey))
            {
                return data.LicenseKey;
            }

            // Trial Mode
            if (data.IsTrial)
            {
                return "TRIAL-" + GetHardwareId();
            }
            
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order: clock rollback, then the saved key online with offline
        /// grace, then the trial online with an offline fallback. The first check that reaches a
        /// verdict returns it.
        /// </summary>
        public async Task<bool> IsValidLicenseAsync()
        {
            // 🛡 FIRST CHECK: Clock Tampering Protection
            var localData = LoadLocalLicense();
            if (localData != null)
            {
                // If system time is BEHIND the last run time, someone rolled back the system clock
                if (DateTime.Now < localData.LastRunTime)
                {
                    // For example, a stored last run of 10:00 with the clock now at 09:30 returns
                    // false without any network call, and the stored time is left as it was.
                    return false;
                }
            }

            // Now proceed with license check
            // SECOND CHECK: Real License Key (paid)
            if (localData != null && !string.IsNullOrEmpty(localData.LicenseKey))
            {
                // Has license key - check it
                IsInTrialMode = false;
                // On success, ActivateAsync has already rewritten the file. The save below then
                // overwrites it with the loaded record, trial fields included but IsTrial false.
                var result = await ActivateAsync(localData.LicenseKey, false);
                if (result.Status == "success")
                {
                    // Update last online check
                    localData.LastOnlineCheck = DateTime.Now;
                    localData.LastRunTime = DateTime.Now;
                    localData.IsTrial = false;
                    SaveLocalLicense(localData);
                    return true;
                }
                else if (result.Status == "connection_error")
                {
                    // 🛡 Offline Grace Period: max 3 days offline allowed for paid users
                    // Requires LastOnlineCheck to exist and not be behind current time
                    var daysOffline = (DateTime.Now - localData.LastOnlineCheck).TotalDays;
                    
                    // Grace counts from the last successful online check: 2.5 days passes and 3.1
                    // days fails. A negative value, from a LastOnlineCheck in the future, also
                    // fails. Passing refreshes only LastRunTime, so the window never grows.
                    if (daysOffline >= 0 && daysOffline <= 3) // Strict 3 day grace
                    {
                        localData.LastRunTime = DateTime.Now;
                        SaveLocalLicense(localData);
                        return true;
                    }
                    return false;
                }
                else
                {
                    // License explicitly invalid (expired/revoked)
                    Deactivate();
                    // Any other server status deletes the license file through Deactivate, so the
                    // next run takes the trial path.
                    return false;
                }
            }

            // THIRD CHECK: Trial mode (no license key)
            var trialResult = await CheckTrialAsync();
            // CheckTrialAsync has already set trial mode, saved the file and published
            // CurrentLicense for this status.
            if (trialResult.Status == "active")
            {
                // In trial mode - allow offline for remaining trial time
                return true;
            }
            else if (trialResult.Status == "connection_error" && localData != null && localData.IsTrial)
            {
                // Use local trial data if offline
                if (localData.TrialStartDate.HasValue)
                {
                    // For example, a trial that started 36 hours ago with TrialDurationDays 3 has
                    // 36 hours left, so remaining is 129600 seconds.
                    var expiry = localData.TrialStartDate.Value.AddDays(localData.TrialDurationDays);
                    var remaining = (expiry - DateTime.Now).TotalSeconds;
                    
                    if (remaining > 0)
                    {
                        IsInTrialMode = true;
                        TrialRemainingSeconds = remaining;
                        localData.LastRunTime = DateTime.Now;
                        SaveLocalLicense(localData);
                        
                        // Sync global status so Strict Mode check works
                        CurrentLicense = new LicenseResponse 
                        { 
                            Status = "success", 
                            Academy = localData.TrialAcademyName, 
                            IsSupportActive = false,
                            IsLifetime = false,
                            LicenseExpiry = "فترة تجريبية"
                        };
                        
                        return true;
                    }
                }
            }
            
            // Reached for an expired, blocked or unregistered trial, or when offline with no
            // stored trial or with one already past its end.
            return false;
        }

        /// <summary>
        /// Moves the stored last run time forward only. After the clock is set back, the larger
        /// stored value stays, and the rollback check keeps failing until the clock passes it.
        /// Without a file, this does nothing.
        /// </summary>
        public void UpdateLastRunTime()
        {
            var localData = LoadLocalLicense();
            if (localData != null)
            {
                // Only update if time is moving forward
                if (DateTime.Now > localData.LastRunTime)
                {
                    localData.LastRunTime = DateTime.Now;
                    SaveLocalLicense(localData);
                }
            }
        }

        /// <summary>
        /// Deleting the file also removes any stored trial record. Setting CurrentLicense to null
        /// raises OnLicenseUpdated.
        /// </summary>
        public void Deactivate()
        {
            if (File.Exists(LicensePath))
            {
                File.Delete(LicensePath);
            }
            CurrentLicense = null;
            IsInTrialMode = false;
            TrialRemainingSeconds = 0;
        }
    }
}
