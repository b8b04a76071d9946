/*
 * Holds the user-adjustable settings as one plain object, with defaults set in the initializers.
 * It covers academy details and the flags that choose which of them print on invoices, audio
 * reminder timing, the PIN lock and security question, the automatic backup schedule, theme colors
 * as hex strings, and the currency list. A new instance keeps these defaults until other code
 * assigns values.
 */
using System;
using System.Collections.Generic;

namespace DalmeRex.Data.Models
{
    public class SettingsConfig
    {
        public string AcademyName { get; set; } = "دار البيان";
        public string AcademyDescription { get; set; } = "لعلوم القرآن واللغة";
        /// <summary>
        /// Logo and stamp images are carried as Base64 text, so they fit in string properties
        /// instead of file paths.
        /// </summary>
        public string LogoBase64 { get; set; } = "";
        public string StampBase64 { get; set; } = "";
        public string CommercialRegistration { get; set; } = "";
        public string TaxRegistration { get; set; } = "";
        public string AcademyPhone { get; set; } = "";
        public string AcademyEmail { get; set; } = "";
        public string TermsAndConditions { get; set; } = "تطبق الشروط والأحكام الخاصة بالأكاديمية.";
        public string TermsAndConditionsLink { get; set; } = "https://terms.example/";
        /// <summary>
        /// Each Show flag decides whether the matching academy detail above is included on
        /// invoices, and every one of them starts off.
        /// </summary>
        public bool ShowRegistrationInInvoices { get; set; } = false;
        public bool ShowPhoneInInvoices { get; set; } = false;
        public bool ShowEmailInInvoices { get; set; } = false;
        public bool ShowTermsInInvoices { get; set; } = false;
        public bool EnableAudioReminders { get; set; } = true;
        public int AudioReminderIntervalMinutes { get; set; } = 15;
        public bool EnablePinLock { get; set; } = false;
        public bool EnablePinLockOnStartup { get; set; } = false;
        public string HashedPinCode { get; set; } = "";
        /// <summary>
        /// This stores the position of the chosen question, not the question's text.
        /// </summary>
        public int SecurityQuestionIndex { get; set; } = 0;
        public string HashedSecurityAnswer { get; set; } = "";
        
        // Backup settings
        public bool EnableAutoBackup { get; set; } = false;
        /// <summary>
        /// The backup time is a 24-hour text value in the form its comment gives, so it must be
        /// parsed before use; AutoBackupDays lists the weekdays a backup may run on.
        /// </summary>
        public string AutoBackupTime { get; set; } = "20:00"; // HH:mm
        public List<DayOfWeek> AutoBackupDays { get; set; } = new() { DayOfWeek.Thursday };
        public string AutoBackupFolderPath { get; set; } = "";
        /// <summary>
        /// The date of the last automatic backup is also kept as text, not as a DateTime.
        /// </summary>
        public string LastAutoBackupDate { get; set; } = "";

        // Dynamic Theme Settings
        public string PrimaryColor { get; set; } = "#064E3B";
        public string PrimaryLightColor { get; set; } = "#059669";
        public string AccentColor { get; set; } = "#D4AF37";
        public string SidebarStartColor { get; set; } = "#064E3B";
        public string SidebarEndColor { get; set; } = "#022C22";
        public string AppBackgroundColor { get; set; } = "#F8FAFC";
        public string ButtonBgColor { get; set; } = "#059669";
        public string Card1Color { get; set; } = "#0f172a";
        public string Card2Color { get; set; } = "#064e3b";
        public string Card3Color { get; set; } = "#ea580c";
        public string Card4Color { get; set; } = "#7c3aed";
        public string Card5Color { get; set; } = "#be185d";
        public string Card6Color { get; set; } = "#2563eb";

        // Multi-Currency Settings
        public string BaseCurrency { get; set; } = "EGP";
        /// <summary>
        /// BaseCurrency holds a code, and its default matches the Code of the first entry in this
        /// list.
        /// </summary>
        public List<CurrencyConfig> Currencies { get; set; } = new List<CurrencyConfig>
        {
            new CurrencyConfig { Code = "EGP", Symbol = "ج.م" },
            new CurrencyConfig { Code = "USD", Symbol = "$" },
            new CurrencyConfig { Code = "EUR", Symbol = "€" },
            new CurrencyConfig { Code = "AED", Symbol = "د.إ" },
            new CurrencyConfig { Code = "SAR", Symbol = "ر.س" }
        };
    }

    /// <summary>
    /// Pairs a currency code with its display symbol.
    /// </summary>
    public class CurrencyConfig
    {
        public string Code { get; set; } = "";
        public string Symbol { get; set; } = "";
    }
}
