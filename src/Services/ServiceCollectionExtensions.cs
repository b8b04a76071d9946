/*
 * Registers the academy's services on a service collection so that one provider can serve the
 * Blazor pages, the components and the main window. It returns the same collection, so calls can
 * be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DalmeRex.Services
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers what the pages, the components and the main window resolve.
        /// </summary>
        public static IServiceCollection AddAcademyServices(this IServiceCollection services)
        {
            // Every service is a singleton, so all consumers of one provider share a single
            // SettingsService cache. The query services shown still open a fresh AppDbContext on
            // each call.
            services.AddSingleton<SettingsService>();
            services.AddSingleton<SecurityService>();
            services.AddSingleton<StudentService>();
            services.AddSingleton<TeacherService>();
            services.AddSingleton<SessionService>();
            services.AddSingleton<SubscriptionService>();
            services.AddSingleton<ExpenseService>();
            services.AddSingleton<BackupService>();
            services.AddSingleton<AutoBackupScheduler>();
            return services;
        }
    }
}
