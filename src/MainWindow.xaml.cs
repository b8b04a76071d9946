/*
 * Builds the desktop window that hosts the Blazor UI. It first makes sure the database schema
 * exists, then builds one service provider for the web view's pages, then opens the web view on
 * the reports page with Main as its root component. Last, it starts the automatic backup scheduler
 * from that same provider and disposes it when the window closes.
 */
using System.Windows;
using DalmeRex.Data.Context;
using DalmeRex.Services;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace DalmeRex
{
    /// <summary>
    /// Hosts the Blazor pages. The database tables are created here when missing, since the
    /// context has no migrations.
    /// </summary>
    internal partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The tables are created before any service runs, because each query service opens its
            // own AppDbContext and expects the tables to be there.
            using (var db = new AppDbContext())
            {
                db.Database.EnsureCreated();
            }

            var services = new ServiceCollection();
            services.AddWpfBlazorWebView();
            services.AddAcademyServices();
            var provider = services.BuildServiceProvider();

            var webView = new BlazorWebView
            {
                HostPage = @"wwwroot\index.html",
                Services = provider,
                StartPath = "/reports"
            };
            webView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Main) });
            Content = webView;

            // The scheduler is resolved from the provider the pages use, so it and the pages share
            // the one singleton SettingsService and its cached settings.
            var scheduler = provider.GetRequiredService<AutoBackupScheduler>();
            scheduler.Start();
            Closed += (s, e) => scheduler.Dispose();
        }
    }
}
