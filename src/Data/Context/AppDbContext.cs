using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using DalmeRex.Data.Models;

namespace DalmeRex.Data.Context
{
    public class AppDbContext : DbContext
    {
        public DbSet<Student> Students { get; set; } = null!;
        public DbSet<Teacher> Teachers { get; set; } = null!;
        
        // The core accounting and scheduling tables
        public DbSet<ClassSession> ClassSessions { get; set; } = null!;
        public DbSet<Subscription> Subscriptions { get; set; } = null!;
        public DbSet<PayrollTransaction> PayrollTransactions { get; set; } = null!;
        public DbSet<Expense> Expenses { get; set; } = null!;

        public AppDbContext() : base()
        {
        }

        /// <summary>
        /// Runs for each new context instance, so the folder check repeats every time a context is
        /// created.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // A failure while resolving or creating the per-user folder falls back to a relative
            // file name, so data written then goes to a different database file than the normal
            // one.
            try
            {
                // ضمان المسار: استخدام مجلد LocalApplicationData لتجنب أخطاء ExecutionEngine على مسارات الشبكة
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalmerex_academy");
                
                if (!Directory.Exists(folder))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(folder);
                }

                string dbPath = Path.Combine(folder, "quran_academy.db");

                // إعداد موفر قاعدة البيانات SQLite مع تفعيل قيود المفاتيح الخارجية
                optionsBuilder.UseSqlite($"Data Source={dbPath};Foreign Keys=True");
            }
            catch (Exception)
            {
                // استخدام مسار الدليل الحالي (base directory) كخيار احتياطي للطوارئ
                optionsBuilder.UseSqlite("Data Source=quran_academy_fallback.db;Foreign Keys=True");
            }
        }
    }
}
