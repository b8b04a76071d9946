/*
 * Service tests that run against the test database and the settings file. They cover the settings
 * round trip and currency symbols, PIN and answer hashing, the soft-delete filters, the licence
 * gate, expense CRUD and totals, and teacher payroll snapshots. They also cover silent backups,
 * the backup scheduler's day check and Arabic search normalisation. Most tests use fresh service
 * instances, so values are read back from storage and not from a shared cache. The scheduler tests
 * instead resolve services from a provider built with AddAcademyServices, then poll until the
 * settings or the log file show the scheduler's run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DalmeRex.Data.Models;
using DalmeRex.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AcademyManager.Tests
{
    public class ServiceTests : DatabaseTest
    {
        [Fact]
        public async Task SavedSettingsAreReadBackByANewService()
        {
            // Three separate instances are used, so reread only passes if the values went through
            // the file and not through a shared cache.
            var settings = await new SettingsService().GetSettingsAsync();
            settings.AcademyName = "Academy Test";
            settings.BaseCurrency = "USD";
            await new SettingsService().SaveSettingsAsync(settings);

            var reread = new SettingsService();
            Assert.Equal("Academy Test", reread.CachedSettings.AcademyName);
            Assert.Equal("USD", (await reread.GetSettingsAsync()).BaseCurrency);
        }

        [Fact]
        public void CurrencySymbolFallsBackToBaseCurrencyAndUnknownCodes()
        {
            var service = new SettingsService();
            // A null code falls back to the default base currency. An unconfigured code such as
            // GBP comes back as the code itself.
            Assert.Equal("ج.م", service.GetCurrencySymbol(null));
            Assert.Equal("$", service.GetCurrencySymbol("USD"));
            Assert.Equal("GBP", service.GetCurrencySymbol("GBP"));
        }

        [Fact]
        public void PinAndSecurityAnswerAreCheckedAgainstTheirHashes()
        {
            var security = new SecurityService();
            var pinHash = security.HashString("123456");
            Assert.True(security.VerifyPin("123456", pinHash));
            Assert.False(security.VerifyPin("654321", pinHash));
            Assert.True(security.VerifyAnswer("  Cairo ", security.HashString("cairo")));
            // An empty stored hash is refused before any hashing, even for an empty PIN or a
            // correct answer.
            Assert.False(security.VerifyPin("", ""));
            Assert.False(security.VerifyAnswer("cairo", ""));
        }

        [Fact]
        public async Task DeletedStudentsAndTeachersAreLeftOut()
        {
            Seed(new Student { FullName = "Zaid", PhoneNumber = "1" });
            Seed(new Student { FullName = "Adam", PhoneNumber = "2" });
            Seed(new Student { FullName = "Gone", PhoneNumber = "3", IsDeleted = true });
            Seed(new Teacher { FullName = "Omar", PhoneNumber = "4" });
            Seed(new Teacher { FullName = "Left", PhoneNumber = "5", IsDeleted = true });

            // Results are sorted by name and deleted rows are left out.
            Assert.Equal(new[] { "Adam", "Zaid" }, (await new StudentService().GetAllStudentsAsync()).Select(s => s.FullName));
            Assert.Equal(new[] { "Omar" }, (await new TeacherService().GetAllTeachersAsync()).Select(t => t.FullName));
        }

        [Fact]
        public async Task WithoutLicenceFileOrServerTheGateRefuses()
        {
            var licensing = new LicensingService();
            Assert.False(await licensing.IsValidLicenseAsync());
            // With no licence file and no reachable server, the check fails and activation reports
            // connection_error instead of throwing.
            Assert.Equal("connection_error", (await licensing.ActivateAsync("AAAA-BBBB-CCCC-DDDD")).Status);
        }

        [Fact]
        public async Task ExpensesAreAddedUpdatedDeletedAndSummed()
        {
            var expenses = new ExpenseService();
            await expenses.AddExpenseAsync(new Expense { Amount = 100, Category = "Rent", ExpenseDate = new DateTime(2026, 3, 1, 15, 0, 0) });
            await expenses.AddExpenseAsync(new Expense { Amount = 50, Category = "Internet", ExpenseDate = new DateTime(2026, 3, 3, 9, 0, 0) });
            await expenses.AddExpenseAsync(new Expense { Amount = 20, Category = "Rent", ExpenseDate = new DateTime(2026, 3, 4) });
            await expenses.AddExpenseAsync(new Expense { Amount = 7, Category = "Tea", ExpenseDate = new DateTime(2026, 4, 1) });

            var all = await expenses.GetAllExpensesAsync();
            // Newest expense date first: the last-month item, then the rent on day 4, the internet
            // on day 3 and the rent on day 1.
            Assert.Equal(new[] { "Tea", "Rent", "Internet", "Rent" }, all.Select(e => e.Category));
            var internet = all.Single(e => e.Category == "Internet");
            internet.Amount = 60;
            await expenses.UpdateExpenseAsync(internet);
            await expenses.DeleteExpenseAsync(all.Single(e => e.Category == "Tea").Id);

            // The range runs from 18:00 on the first rent's day to 08:00 on the internet's day,
            // yet it still includes the 15:00 rent and the 09:00 internet expense. So the bounds
            // are compared by whole days, and the updated 60 comes first.
            var period = await expenses.GetExpensesByPeriodAsync(new DateTime(2026, 3, 1, 18, 0, 0), new DateTime(2026, 3, 3, 8, 0, 0));
            Assert.Equal(new[] { 60m, 100m }, period.Select(e => e.Amount));
            // 100 + 60 + 20 = 180 for the month. The other month's only expense was deleted, so
            // its total is 0.
            Assert.Equal(180m, await expenses.GetTotalExpensesForMonthAsync(2026, 3));
            Assert.Equal(0m, await expenses.GetTotalExpensesForMonthAsync(2026, 4));
            // The categories are distinct and sorted, and the deleted expense's category is gone.
            Assert.Equal(new[] { "Internet", "Rent" }, await expenses.GetDistinctCategoriesAsync());
        }

        [Fact]
        public async Task PayingATeacherSnapshotsAndMarksTheSessionsPaid()
        {
            var teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1", Currency = "USD" });
            var student = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            // 1.5 + 1 = 2.5 hours, which is passed with an amount of 125.
            Seed(new ClassSession { TeacherId = teacher.Id, StudentId = student.Id, DurationHours = 1.5 });
            Seed(new ClassSession { TeacherId = teacher.Id, StudentId = student.Id, DurationHours = 1 });
            var sessions = await new SessionService().GetAllSessionsAsync();

            var payroll = new PayrollService();
            var paid = await payroll.CreateTransactionAsync(teacher.Id, sessions, 125m, 2.5);

            var stored = await payroll.GetTransactionByIdAsync(paid.Id);
            // The teacher's name and USD currency are copied onto the transaction when it is
            // created.
            Assert.Equal(("Omar Teacher", "USD", 125m), (stored!.TeacherNameSnapshot, stored.Currency, stored.Amount));
            // The snapshot is a JSON array with one entry per session, each naming its student.
            Assert.Equal(2, System.Text.Json.JsonDocument.Parse(stored.SessionsSnapshotJson!).RootElement.EnumerateArray().Count(s => s.GetProperty("Student").GetString() == "Adam Student"));
            // Every session is marked paid and points at the new transaction's id.
            Assert.All(await new SessionService().GetAllSessionsAsync(), s => Assert.Equal((true, (long?)paid.Id), (s.IsPaidToTeacher, s.PayrollTransactionId)));
        }

        [Fact]
        public async Task PayingAnUnknownTeacherIsRefusedAndWritesNothing()
        {
            var teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            var student = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            Seed(new ClassSession { TeacherId = teacher.Id, StudentId = student.Id });
            var sessions = await new SessionService().GetAllSessionsAsync();

            var payroll = new PayrollService();
            // No teacher has this id. ThrowsAsync needs the exact type Exception, and afterwards
            // no transaction exists and no session is marked paid.
            await Assert.ThrowsAsync<Exception>(() => payroll.CreateTransactionAsync(teacher.Id + 1, sessions, 50m, 1));
            Assert.Empty(await payroll.GetAllTransactionsAsync());
            Assert.False((await new SessionService().GetAllSessionsAsync()).Single().IsPaidToTeacher);
        }

        [Fact]
        public async Task SilentBackupArchivesTheDatabaseAndSettings()
        {
            // A settings file must exist for the archive to hold settings.json.
            await new SettingsService().SaveSettingsAsync(new SettingsConfig());
            var folder = Path.Combine(DataFolder, "backups");
            var backup = new BackupService();

            Assert.True(await backup.CreateAutomaticBackupSilentAsync(folder));
            using var archive = ZipFile.OpenRead(Directory.GetFiles(folder, "*.mbak").Single());
            Assert.Contains("quran_academy.db", archive.Entries.Select(e => e.FullName));
            Assert.Contains("settings.json", archive.Entries.Select(e => e.FullName));
            // A blank folder path makes the backup return false instead of throwing.
            Assert.False(await backup.CreateAutomaticBackupSilentAsync(" "));
        }

        [Fact]
        public async Task SchedulerBacksUpOnAScheduledDayOnceTheTimeHasPassed()
        {
            // A new folder per run keeps the single-file check below from counting files left by
            // earlier runs.
            var folder = Path.Combine(DataFolder, "auto-" + Guid.NewGuid().ToString("N"));
            using var provider = new ServiceCollection().AddAcademyServices().BuildServiceProvider();
            await provider.GetRequiredService<SettingsService>().SaveSettingsAsync(new SettingsConfig
            {
                EnableAutoBackup = true, AutoBackupTime = "00:00", AutoBackupDays = new() { DateTime.Now.DayOfWeek }, AutoBackupFolderPath = folder
            });

            provider.GetRequiredService<AutoBackupScheduler>().Start();

            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // A new SettingsService reads the file, so this sees the date the scheduler saved.
            Assert.True(await Eventually(() => new SettingsService().CachedSettings.LastAutoBackupDate == today));
            Assert.Single(Directory.GetFiles(folder, "*.mbak"));
        }

        [Fact]
        public async Task SchedulerWritesNoBackupOnADayNotScheduled()
        {
            var folder = Path.Combine(DataFolder, "auto-" + Guid.NewGuid().ToString("N"));
            var log = Path.Combine(DataFolder, "syrara_backup_scheduler_log.txt");
            // The log is deleted first, so the check below only matches this run's entry.
            File.Delete(log);
            using var provider = new ServiceCollection().AddAcademyServices().BuildServiceProvider();
            await provider.GetRequiredService<SettingsService>().SaveSettingsAsync(new SettingsConfig
            {
                EnableAutoBackup = true, AutoBackupTime = "00:00", AutoBackupDays = new() { DateTime.Now.AddDays(1).DayOfWeek }, AutoBackupFolderPath = folder
            });

            provider.GetRequiredService<AutoBackupScheduler>().Start();

            // The scheduler logs the skipped day instead of backing up. No folder is created and
            // the last backup date stays empty.
            Assert.True(await Eventually(() => File.Exists(log) && File.ReadAllText(log).Contains("is not in scheduled days")));
            Assert.False(Directory.Exists(folder));
            Assert.Equal("", new SettingsService().CachedSettings.LastAutoBackupDate);
        }

        [Fact]
        public void ArabicSearchFoldsLetterFormsDiacriticsAndDigits()
        {
            // Alef forms fold to plain alef, ta marbuta to heh, alef maqsura to yeh, and the
            // double space becomes one.
            Assert.Equal("احمد ايمان امنه مصطفي", SearchHelper.Normalize("أحمد  إيمان آمنة مصطفى"));
            // Diacritics are removed and Arabic-Indic digits become ASCII digits.
            Assert.Equal("محمد 2024", SearchHelper.Normalize("مُحَمَّد ٢٠٢٤"));
            Assert.True(SearchHelper.FuzzyContains("فاطمة الزهراء", "فاطمه"));
            // A null text does not match; the call returns false instead of throwing.
            Assert.False(SearchHelper.FuzzyContains(null, "فاطمه"));
        }
    }
}
