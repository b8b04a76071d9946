using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Bunit;
using DalmeRex.Data.Context;
using DalmeRex.Pages;
using DalmeRex.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcademyManager.Tests
{
    internal static class TestFolders
    {
        /// <summary>
        /// Runs before any test code: the database, settings and licence files go to a temporary
        /// folder. On Windows these variables do not move the special folders, so the run stops.
        /// </summary>
        [ModuleInitializer]
        internal static void PointSpecialFoldersAtTemp()
        {
            if (OperatingSystem.IsWindows())
            {
                Console.Error.WriteLine("The tests run on Linux only: on Windows they would touch the real data.");
                Environment.Exit(1);
            }
            var home = Path.Combine(Path.GetTempPath(), "academy-tests-" + Guid.NewGuid().ToString("N"));
            // A special folder that does not exist reads as an empty path, so both are created.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        }
    }

    /// <summary>
    /// Each test starts on a fresh database and with no settings file.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        protected static string DataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        protected DatabaseTest()
        {
            using var db = new AppDbContext();
            db.Database.EnsureDeleted();
            db.Database.EnsureCreated();
            File.Delete(Path.Combine(DataFolder, "dalmerex_settings.json"));
        }

        protected static T Seed<T>(T entity) where T : class
        {
            using var db = new AppDbContext();
            db.Add(entity);
            db.SaveChanges();
            return entity;
        }

        /// <summary>
        /// Waits up to ten seconds for work that runs in the background.
        /// </summary>
        protected static async Task<bool> Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
            return condition();
        }

        /// <summary>
        /// Opens a tab of the Reports page. The page renders once more after loading, so the click
        /// is retried until it lands on the last render.
        /// </summary>
        protected static void OpenReportsTab(IRenderedComponent<Reports> cut, string title)
        {
            cut.WaitForAssertion(() => cut.FindAll("div").First(d => d.GetAttribute("style")?.StartsWith("cursor:pointer") == true && d.TextContent.Contains(title)).Click(), Wait);
        }

        /// <summary>
        /// A bUnit context with the program's own registrations; page scripts are recorded, not run.
        /// </summary>
        protected static BunitContext NewContext()
        {
            var ctx = new BunitContext();
            ctx.Services.AddAcademyServices();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            return ctx;
        }
    }
}
