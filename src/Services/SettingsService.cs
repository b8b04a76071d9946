using DalmeRex.Data.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    /// <summary>
    /// The settings are JSON in the file that BackupService backs up and restores. With no file,
    /// SettingsConfig's defaults apply.
    /// </summary>
    public class SettingsService
    {
        private readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalmerex_settings.json");

        private SettingsConfig? _cachedSettings;

        /// <summary>
        /// The settings last loaded or saved; the file is read on first use.
        /// </summary>
        public SettingsConfig CachedSettings => _cachedSettings ??= Load();

        public Task<SettingsConfig> GetSettingsAsync()
        {
            _cachedSettings = Load();
            return Task.FromResult(_cachedSettings);
        }

        public async Task SaveSettingsAsync(SettingsConfig settings)
        {
            await File.WriteAllTextAsync(_settingsPath, JsonSerializer.Serialize(settings));
            _cachedSettings = settings;
        }

        /// <summary>
        /// A null or empty code means the base currency. An unknown code is shown as itself.
        /// </summary>
        public string GetCurrencySymbol(string? currencyCode)
        {
            var settings = CachedSettings;
            var code = string.IsNullOrEmpty(currencyCode) ? settings.BaseCurrency : currencyCode;
            return settings.Currencies.FirstOrDefault(c => c.Code == code)?.Symbol ?? code;
        }

        public List<CurrencyConfig> GetActiveCurrencies() => CachedSettings.Currencies;

        private SettingsConfig Load()
        {
            if (!File.Exists(_settingsPath)) return new SettingsConfig();
            return JsonSerializer.Deserialize<SettingsConfig>(File.ReadAllText(_settingsPath)) ?? new SettingsConfig();
        }
    }
}
