/*
 * Runs an automatic backup at most once per day, on the days and at the time set in the cached
 * settings. Start creates a repeating one-minute timer and also runs one check at once on a
 * thread-pool task, and both paths call CheckAndPerformBackupAsync. The check passes its gates in
 * order: backup enabled with a folder set, today in the day list, current time at or after the
 * target time, and no backup yet recorded for today. A successful backup stores today's date and
 * saves the settings, which blocks further runs until the date changes.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using DalmeRex.Data.Models;

namespace DalmeRex.Services
{
    public class AutoBackupScheduler : IDisposable
    {
        private readonly SettingsService _settingsService;
        private readonly BackupService _backupService;
        private System.Timers.Timer? _timer;
        /// <summary>
        /// Set while a check runs, so a tick that arrives during a long backup returns at once
        /// instead of starting a second backup; the finally block clears it.
        /// </summary>
        private bool _isProcessing;

        public AutoBackupScheduler(SettingsService settingsService, BackupService backupService)
        {
            _settingsService = settingsService;
            _backupService = backupService;
        }

        /// <summary>
        /// Appends a timestamped line to a file in local application data and swallows any
        /// exception, so a logging failure cannot stop a backup check.
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var file = System.IO.Path.Combine(dir, "syrara_backup_scheduler_log.txt");
                System.IO.File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        public void Start()
        {
            // A second call to Start returns here, so only one timer is ever attached; once
            // Dispose has cleared the timer, Start can create a new one.
            if (_timer != null) return;

            LogMessage("AutoBackupScheduler started.");

            // Check every 60 seconds (1 minute)
            _timer = new System.Timers.Timer(60000);
            _timer.Elapsed += OnTimerElapsed;
            _timer.AutoReset = true;
            _timer.Start();

            // Run an immediate check on startup
            _ = Task.Run(() => CheckAndPerformBackupAsync());
        }

        private async void OnTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // The handler is async void, but no exception escapes from it because
            // CheckAndPerformBackupAsync catches all exceptions.
            await CheckAndPerformBackupAsync();
        }

        private async Task CheckAndPerformBackupAsync()
        {
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {
                var settings = _settingsService.CachedSettings;
                if (!settings.EnableAutoBackup || string.IsNullOrWhiteSpace(settings.AutoBackupFolderPath))
                {
                    return;
                }

                var now = DateTime.Now;
                var currentDay = now.DayOfWeek;

                LogMessage($"Checking backup: Enabled={settings.EnableAutoBackup}, Path='{settings.AutoBackupFolderPath}', TargetTime='{settings.AutoBackupTime}', TargetDays='{string.Join(",", settings.AutoBackupDays ?? new System.Collections.Generic.List<DayOfWeek>())}', CurrentDay={currentDay}, CurrentTime={now.TimeOfDay:hh\\:mm\\:ss}");

                // Check if today is a scheduled day
                if (settings.AutoBackupDays == null || !settings.AutoBackupDays.Contains(currentDay))
                {
                    LogMessage($"Skipping: Today ({currentDay}) is not in scheduled days.");
                    return;
                }

                // Parse target time from settings (e.g., "23:59")
                if (!TimeSpan.TryParse(settings.AutoBackupTime, out var targetTime))
                {
                    LogMessage($"Error: Failed to parse scheduled time '{settings.AutoBackupTime}'.");
                    return;
                }

                var currentTime = now.TimeOfDay;
                // The time is tested as not before the target rather than equal to it, so a missed
                // minute still counts. With a target of 23:00, a tick at 22:59 skips, and any tick
                // from 23:00 until midnight proceeds.
                if (currentTime < targetTime)
                {
                    LogMessage($"Skipping: Current time {currentTime:hh\\:mm\\:ss} is before scheduled time {targetTime:hh\\:mm}.");
                    return;
                }

                var todayString = now.ToString("yyyy-MM-dd");
                // The date is compared as a yyyy-MM-dd string, so a backup at 23:30 blocks the
                // rest of that day. After midnight the check can pass again if the new day is
                // scheduled.
                if (settings.LastAutoBackupDate == todayString)
                {
                    LogMessage($"Skipping: Backup already completed today ({todayString}).");
                    return;
                }

                // Perform backup
                LogMessage($"All checks passed. Starting scheduled automatic backup to: {settings.AutoBackupFolderPath}");
                var backupSuccess = await _backupService.CreateAutomaticBackupSilentAsync(settings.AutoBackupFolderPath);

                if (backupSuccess)
                {
                    // Update last backup date and save settings
                    settings.LastAutoBackupDate = todayString;
                    // The date is written only on success, so a failed backup is tried again on
                    // the next one-minute tick.
                    await _settingsService.SaveSettingsAsync(settings);
                    LogMessage($"Scheduled backup completed successfully for: {todayString}");
                }
                else
                {
                    LogMessage($"Error: Scheduled backup failed during file copying or compression.");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in AutoBackupScheduler: {ex.Message}");
            }
            finally
            {
                _isProcessing = false;
            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
