/*
 * Reads and records teacher payouts through Entity Framework, with each method opening its own
 * AppDbContext that is disposed when the method returns. CreateTransactionAsync snapshots the
 * teacher's name and currency and the given sessions into a new payroll row. It saves that row to
 * obtain its id, then marks each matching stored session as paid and links it to that id in a
 * second save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace DalmeRex.Services
{
    public class PayrollService
    {
        /// <summary>
        /// Returns the newest payments first, each with its Teacher loaded.
        /// </summary>
        public async Task<List<PayrollTransaction>> GetAllTransactionsAsync()
        {
            using var context = new AppDbContext();
            return await context.PayrollTransactions
                .Include(t => t.Teacher)
                .OrderByDescending(t => t.PaidDate)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null when no row has this id; otherwise the row comes back with its Teacher
        /// navigation loaded.
        /// </summary>
        public async Task<PayrollTransaction?> GetTransactionByIdAsync(long id)
        {
            using var context = new AppDbContext();
            return await context.PayrollTransactions
                .Include(t => t.Teacher)
                .FirstOrDefaultAsync(t => t.Id == id);
        }

        public async Task<PayrollTransaction> CreateTransactionAsync(int teacherId, List<ClassSession> sessions, decimal amount, double totalHours)
        {
            using var context = new AppDbContext();
            
            // 1. Fetch Teacher for Snapshot
            var teacher = await context.Teachers.FindAsync(teacherId);
            // An unknown teacher id throws before anything is written.
            if (teacher == null) throw new Exception("Teacher not found");

            // 2. Prepare Snapshot Data
            var sessionDetails = sessions.Select(s => new 
            {
                Date = s.SessionDate,
                Student = s.Student?.FullName ?? "Unknown",
                Duration = s.DurationHours
            }).ToList();

            // Amount and totalHours are stored as passed, not summed from the sessions. A session
            // whose Student is not loaded appears as "Unknown" in the snapshot.
            var transaction = new PayrollTransaction
            {
                TeacherId = teacherId,
                Amount = amount,
                TotalHours = totalHours,
                PaidDate = DateTime.Now,
                TeacherNameSnapshot = teacher.FullName,
                SessionsSnapshotJson = JsonSerializer.Serialize(sessionDetails),
                Currency = teacher.Currency
            };

            context.PayrollTransactions.Add(transaction);
            // This first save makes the database assign transaction.Id, which the session links
            // below need.
            await context.SaveChangesAsync();

            // 3. Mark Sessions as Paid and Link Transaction
            foreach (var sessionItem in sessions)
            {
                // Each session is looked up again by id in this context, since the objects passed
                // in are not tracked by it. Ids with no stored row are skipped.
                var session = await context.ClassSessions.FindAsync(sessionItem.Id);
                if (session != null)
                {
                    session.IsPaidToTeacher = true;
                    session.PayrollTransactionId = transaction.Id;
                }
            }

            await context.SaveChangesAsync();
            return transaction;
        }
    }
}
