/*
 * Backs up, restores and wipes a local SQLite database folder and a settings file kept under the
 * user's local application data. A backup copies every file whose name starts with the database
 * name, plus the settings file renamed to settings.json, into a fresh temporary folder and zips
 * that folder into a .mbak archive. A restore unzips such an archive and copies the same files
 * back. Backup, restore and reset first call SqliteConnection.ClearAllPools so pooled connections
 * let go of the files. Successful restores and resets end by calling App.ShutdownApp.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Threading.Tasks;
using DalmeRex.Data.Context;

namespace DalmeRex.Services
{
    public class BackupService
    {
        /// <summary>
        /// Backups, restores and resets match files here by the "quran_academy.db*" prefix, so the
        /// main file and any -wal, -shm or journal companions are handled together.
        /// </summary>
        private readonly string _dbFolder;
        /// <summary>
        /// Only used to build the -wal and -shm companion paths that are deleted before a restore.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// The settings file sits beside the database folder rather than inside it, so it is copied
        /// on its own and stored in archives under the fixed name settings.json.
        /// </summary>
        private readonly string _settingsPath;

        public BackupService()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _dbFolder = Path.Combine(localAppData, "dalmerex_academy");
            _dbPath = Path.Combine(_dbFolder, "quran_academy.db");
            _settingsPath = Path.Combine(localAppData, "dalmerex_settings.json");
        }

        /// <summary>
        /// Returns true only after the archive is written. A cancelled dialog returns false with no
        /// message, and any exception is shown to the user and also gives false.
        /// </summary>
        public async Task<bool> CreateBackupAsync()
        {
            string? tempFolder = null;
            try
            {
                // The suggested name is precise to the minute, so two backups in the same minute
                // propose the same file name.
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "Syrara Backup (*.mbak)|*.mbak",
                    FileName = $"Syrara_Backup_{DateTime.Now:yyyy_MM_dd_HHmm}.mbak",
                    Title = "اختر مكان حفظ النسخة الاحتياطية"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // إنشاء نسخة مؤقتة للزيب
                    tempFolder = Path.Combine(Path.GetTempPath(), "syrara_temp_backup_" + Guid.NewGuid().ToString());
                    // A GUID in the folder name keeps separate runs from sharing a temporary
                    // folder.
                    Directory.CreateDirectory(tempFolder);

                    // تفريغ وإغلاق الاتصالات بقاعدة البيانات لضمان سلامة النسخ الملفات
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                    // نسخ ملفات قاعدة البيانات وملفات الإعدادات (مضغوطة بالزيب كما هي)
                    var dbFiles = Directory.GetFiles(_dbFolder, "quran_academy.db*");
                    foreach (var file in dbFiles)
                    {
                        string fileName = Path.GetFileName(file);
                        File.Copy(file, Path.Combine(tempFolder, fileName), true);
                    }

                    if (File.Exists(_settingsPath))
                    {
                        // The fixed entry name is what both restore methods look for.
                        File.Copy(_settingsPath, Path.Combine(tempFolder, "settings.json"), true);
                    }

                    // حذف الملف القديم إن وجد
                    if (File.Exists(saveDialog.FileName))
                    {
                        // ZipFile.CreateFromDirectory throws if the target file already exists, so
                        // choosing to replace a file in the dialog needs this delete first.
                        File.Delete(saveDialog.FileName);
                    }

                    // إنشاء ملف النسخة الاحتياطية
                    ZipFile.CreateFromDirectory(tempFolder, saveDialog.FileName);

                    // التنظيف
                    Directory.Delete(tempFolder, true);

                    // On this path the temp folder has already been deleted. If a copy or the zip
                    // throws, the catch below deletes it.
                    MessageBox.Show("تم إنشاء النسخة الاحتياطية بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so the message shows the original exception.
                try { if (tempFolder != null) Directory.Delete(tempFolder, true); } catch { }
                MessageBox.Show("خطأ أثناء النسخ الاحتياطي: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// Picks the archive with an open dialog, then follows the same steps as
        /// RestoreBackupFromFileAsync. Cancelling either dialog returns false with no message.
        /// </summary>
        public async Task<bool> RestoreBackupAsync()
        {
            string? tempFolder = null;
            try
            {
                OpenFileDialog openDialog = new OpenFileDialog
                {
                    Filter = "Syrara Backup (*.mbak)|*.mbak",
                    Title = "اختر ملف النسخة الاحتياطية لاستعادتها"
                };

                if (openDialog.ShowDialog() == true)
                {
                    var result = MessageBox.Show("تحذير: استعادة النسخة الاحتياطية ستقوم بتبديل كافة البيانات الحالية. هل أنت متأكد؟", "تأكيد الاستعادة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Nothing on disk has changed yet, so declining leaves the current data
                    // intact.
                    if (result != MessageBoxResult.Yes) return false;

                    tempFolder = Path.Combine(Path.GetTempPath(), "syrara_temp_restore_" + Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempFolder);

                    // فك الضغط
                    ZipFile.ExtractToDirectory(openDialog.FileName, tempFolder);

                    // Extraction has already run before the pools are cleared or any live file is
                    // touched, so a corrupt or non-zip archive throws before the current database
                    // changes.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    await Task.Delay(500);

                    // Gives the copies below a destination even if the database folder does not
                    // exist.
                    Directory.CreateDirectory(_dbFolder);

                    // استعادة ملفات قاعدة البيانات
                    var restoredDbFiles = Directory.GetFiles(tempFolder, "quran_academy.db*");

                    // حذف الملفات المرافقة (WAL/SHM) لضمان نظافة بيانات قاعدة البيانات الجديدة عند فتحها
                    try { if (File.Exists(_dbPath + "-shm")) File.Delete(_dbPath + "-shm"); } catch { }
                    // Old -shm and -wal files are removed so they are not paired with the restored
                    // main file. If the archive holds its own companions, the loop below puts
                    // those back. Delete failures here are ignored and the copy goes on.
                    try { if (File.Exists(_dbPath + "-wal")) File.Delete(_dbPath + "-wal"); } catch { }

                    foreach (var file in restoredDbFiles)
                    {
                        string fileName = Path.GetFileName(file);
                        string destPath = Path.Combine(_dbFolder, fileName);
                        // With overwrite on, each archived file replaces the live file of the same
                        // name. Other live files, apart from the -wal and -shm removed above,
                        // stay.
                        File.Copy(file, destPath, true);
                    }

                    string tempSettings = Path.Combine(tempFolder, "settings.json");
                    // An archive without settings.json leaves the current settings file untouched.
                    if (File.Exists(tempSettings))
                    {
                        File.Copy(tempSettings, _settingsPath, true);
                    }

                    // تنظيف ما بعد الاستعادة
                    Directory.Delete(tempFolder, true);

                    MessageBox.Show("تم استعادة البيانات بنجاح! سيتم إغلاق التطبيق الآن لتطبيق التغييرات. يرجى إعادة فتحه يدوياً.", "نجاح الاستعادة", MessageBoxButton.OK, MessageBoxImage.Information);
                    App.ShutdownApp();
                    return true;
                }
            }
            catch (Exception ex)
            {
                try { if (tempFolder != null) Directory.Delete(tempFolder, true); } catch { }
                MessageBox.Show("خطأ أثناء الاستعادة: " + ex.Message + "\n\nنصيحة: إذا استمر الخطأ، يرجى إغلاق التطبيق تماماً ومحاولة الاستعادة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// Restores from a given path without a file dialog, after the same overwrite confirmation.
        /// A missing file shows an error and returns false.
        /// </summary>
        public async Task<bool> RestoreBackupFromFileAsync(string filePath)
        {
            string? tempFolder = null;
            try
            {
                if (!File.Exists(filePath))
                {
                    MessageBox.Show("الملف المختار غير موجود.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                var result = MessageBox.Show("تحذير: استعادة النسخة الاحتياطية ستقوم بتبديل كافة البيانات الحالية. هل أنت متأكد؟", "تأكيد الاستعادة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return false;

                tempFolder = Path.Combine(Path.GetTempPath(), "syrara_temp_restore_" + Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempFolder);

                // An unreadable archive fails here, before any live file is touched.
                ZipFile.ExtractToDirectory(filePath, tempFolder);

                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                await Task.Delay(500);

                Directory.CreateDirectory(_dbFolder);

                var restoredDbFiles = Directory.GetFiles(tempFolder, "quran_academy.db*");

                // حذف الملفات المرافقة
                try { if (File.Exists(_dbPath + "-shm")) File.Delete(_dbPath + "-shm"); } catch { }
                try { if (File.Exists(_dbPath + "-wal")) File.Delete(_dbPath + "-wal"); } catch { }

                foreach (var file in restoredDbFiles)
                {
                    string fileName = Path.GetFileName(file);
                    string destPath = Path.Combine(_dbFolder, fileName);
                    File.Copy(file, destPath, true);
                }

                string tempSettings = Path.Combine(tempFolder, "settings.json");
                if (File.Exists(tempSettings))
                {
                    File.Copy(tempSettings, _settingsPath, true);
                }

                Directory.Delete(tempFolder, true);

                MessageBox.Show("تم استعادة البيانات بنجاح! سيتم إغلاق التطبيق الآن لتطبيق التغييرات. يرجى إعادة فتحه يدوياً.", "نجاح الاستعادة", MessageBoxButton.OK, MessageBoxImage.Information);
                App.ShutdownApp();
                return true;
            }
            catch (Exception ex)
            {
                try { if (tempFolder != null) Directory.Delete(tempFolder, true); } catch { }
                MessageBox.Show("خطأ أثناء الاستعادة: " + ex.Message + "\n\nنصيحة: إذا استمر الخطأ، يرجى إغلاق التطبيق تماماً ومحاولة الاستعادة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// Suggests the source's own file name. A missing source returns false without any message,
        /// and cancelling also returns false.
        /// </summary>
        public bool DownloadBackupFile(string sourceFilePath)
        {
            try
            {
                if (!File.Exists(sourceFilePath)) return false;

                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "Syrara Backup (*.mbak)|*.mbak",
                    FileName = Path.GetFileName(sourceFilePath),
                    Title = "حفظ نسخة احتياطية باسم"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    File.Copy(sourceFilePath, saveDialog.FileName, true);
                    MessageBox.Show("تم حفظ ملف النسخة الاحتياطية بنجاح.", "نجاح الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء حفظ الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// A No answer returns false. An exception thrown by PerformFullResetInternal is shown here
        /// and also gives false.
        /// </summary>
        public async Task<bool> ResetDatabaseAsync()
        {
            try
            {
                var result = MessageBox.Show(
                    "تحذير فائق الخطورة: هذه العملية ستقوم بحذف كافة بيانات الطلاب، المعلمين، الحلقات، والاشتراكات نهائياً. هذه الخطوة غير قابلة للتراجع.\n\nهل أنت متأكد تماماً من رغبتك في تصفير النظام؟",
                    "تأكيد مسح البيانات الشامل",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error);

                if (result == MessageBoxResult.Yes)
                {
                    await PerformFullResetInternal();
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء مسح البيانات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// No confirmation is asked here, so callers must confirm first. A delete that fails throws,
        /// so the caller reports the error and the app neither reports success nor shuts down.
        /// </summary>
        public async Task PerformFullResetInternal()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            await Task.Delay(500);

            // A missing folder is skipped, so a reset with no database files only removes the
            // settings file.
            if (Directory.Exists(_dbFolder))
            {
                var files = Directory.GetFiles(_dbFolder, "quran_academy.db*");
                foreach (var file in files)
                {
                    // The prefix match removes the -wal and -shm files as well as the main file,
                    // so no journal is left behind.
                    File.Delete(file);
                }
            }

            if (File.Exists(_settingsPath))
            {
                File.Delete(_settingsPath);
            }

            MessageBox.Show("تم مسح كافة البيانات بنجاح! سيتم إغلاق التطبيق الآن. عند الفتح القادم، سيبدأ النظام كنسخة جديدة تماماً.", "تم التصفير بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            App.ShutdownApp();
        }

        /// <summary>
        /// Writes a timestamped archive into the given folder with no dialogs or messages. It
        /// creates the folder if needed and returns false for a blank folder or any exception.
        /// </summary>
        public async Task<bool> CreateAutomaticBackupSilentAsync(string destinationFolder)
        {
            string? tempFolder = null;
            try
            {
                if (string.IsNullOrWhiteSpace(destinationFolder)) return false;

                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                // Two runs in the same minute get the same name, and the later one replaces the
                // earlier through the delete below.
                string backupFileName = $"Syrara_Backup_Auto_{DateTime.Now:yyyy_MM_dd_HHmm}.mbak";
                string destFile = Path.Combine(destinationFolder, backupFileName);

                tempFolder = Path.Combine(Path.GetTempPath(), "syrara_temp_autobackup_" + Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempFolder);

                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                await Task.Delay(100);

                var dbFiles = Directory.GetFiles(_dbFolder, "quran_academy.db*");
                foreach (var file in dbFiles)
                {
                    string fileName = Path.GetFileName(file);
                    File.Copy(file, Path.Combine(tempFolder, fileName), true);
                }

                if (File.Exists(_settingsPath))
                {
                    File.Copy(_settingsPath, Path.Combine(tempFolder, "settings.json"), true);
                }

                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                ZipFile.CreateFromDirectory(tempFolder, destFile);
                Directory.Delete(tempFolder, true);

                return true;
            }
            catch (Exception)
            {
                try { if (tempFolder != null) Directory.Delete(tempFolder, true); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the dialog is cancelled or the outer
        /// code throws.
        /// </summary>
        public string SelectBackupFolder()
        {
            try
            {
                string selectedPath = "";
                // The WinForms folder dialog runs on its own thread set to STA, the apartment that
                // COM-based shell dialogs need. Join blocks the caller until the dialog closes, so
                // selectedPath is read only after the thread has written it.
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        dialog.Description = "اختر مجلد حفظ النسخ الاحتياطية التلقائية";
                        dialog.UseDescriptionForTitle = true;
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            selectedPath = dialog.SelectedPath;
                        }
                    }
                });
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                thread.Join();
                return selectedPath;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
