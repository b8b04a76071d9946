/*
 * Reads and writes expense records through a new AppDbContext on each call, disposed when the
 * method returns, so no tracked entities carry over between calls. Lists come back newest first by
 * ExpenseDate.
 */
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    public class ExpenseService
    {
        public async Task<List<Expense>> GetAllExpensesAsync()
        {
            using var context = new AppDbContext();
            return await context.Expenses
                .OrderByDescending(e => e.ExpenseDate)
                .ToListAsync();
        }

        /// <summary>
        /// Both bounds compare calendar dates only and are inclusive. With from and to on the same
        /// day, all of that day's expenses come back whatever their time of day.
        /// </summary>
        public async Task<List<Expense>> GetExpensesByPeriodAsync(DateTime from, DateTime to)
        {
            using var context = new AppDbContext();
            return await context.Expenses
                .Where(e => e.ExpenseDate.Date >= from.Date && e.ExpenseDate.Date <= to.Date)
                .OrderByDescending(e => e.ExpenseDate)
                .ToListAsync();
        }

        public async Task AddExpenseAsync(Expense expense)
        {
            using var context = new AppDbContext();
            context.Expenses.Add(expense);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// The passed entity is attached by its key to this fresh context and all of its properties
        /// are saved as modified.
        /// </summary>
        public async Task UpdateExpenseAsync(Expense expense)
        {
            using var context = new AppDbContext();
            context.Expenses.Update(expense);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// An id that matches no row is ignored without error.
        /// </summary>
        public async Task DeleteExpenseAsync(int id)
        {
            using var context = new AppDbContext();
            var expense = await context.Expenses.FindAsync(id);
            if (expense != null)
            {
                context.Expenses.Remove(expense);
                await context.SaveChangesAsync();
            }
        }

        public async Task<decimal> GetTotalExpensesForMonthAsync(int year, int month)
        {
            using var context = new AppDbContext();
            // The month's rows are loaded first and the amounts are summed in memory; a month with
            // no expenses gives 0.
            var allExpenses = await context.Expenses
                .Where(e => e.ExpenseDate.Year == year && e.ExpenseDate.Month == month)
                .ToListAsync();
            return allExpenses.Sum(e => e.Amount);
        }

        public async Task<List<string>> GetDistinctCategoriesAsync()
        {
            using var context = new AppDbContext();
            return await context.Expenses
                .Select(e => e.Category)
                .Distinct()
                .OrderBy(c => c)
                .ToListAsync();
        }
    }
}
