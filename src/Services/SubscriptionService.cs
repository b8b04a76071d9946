/*
 * Reads every subscription, with its student attached, for the report and finance views.
 */
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    /// <summary>
    /// No filter is applied here, so postpaid and uncollected packages are returned too.
    /// </summary>
    public class SubscriptionService
    {
        /// <summary>
        /// Every subscription with its student loaded, newest payment first.
        /// </summary>
        public async Task<List<Subscription>> GetAllSubscriptionsAsync()
        {
            using var context = new AppDbContext();
            // Newest payment first, so a caller that takes the first match for a student gets that
            // student's latest package.
            return await context.Subscriptions
                .Include(s => s.Student)
                .OrderByDescending(s => s.PaymentDate)
                .ToListAsync();
        }
    }
}
