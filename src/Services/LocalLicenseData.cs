/*
 * Plain data holder for a license key, hardware identifier, check and run timestamps and trial
 * details, with no behaviour of its own.
 */
using System;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;
using System.Windows;

namespace DalmeRex.Services
{
    public class LocalLicenseData
    {
        public string LicenseKey { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public DateTime LastOnlineCheck { get; set; }
        public DateTime LastRunTime { get; set; }
        public bool IsTrial { get; set; }
        /// <summary>
        /// A new instance starts with a three-day trial duration, and TrialStartDate stays null
        /// until it is set.
        /// </summary>
        public int TrialDurationDays { get; set; } = 3;
        public DateTime? TrialStartDate { get; set; }
        public string TrialAcademyName { get; set; } = "";
        public string TrialPhone { get; set; } = "";
    }
}
