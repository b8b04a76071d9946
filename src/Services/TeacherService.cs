/*
 * Lists active teachers for the UI. Soft-deleted rows stay stored but are left out of the list.
 */
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    public class TeacherService
    {
        /// <summary>
        /// Teachers not marked deleted, by name.
        /// </summary>
        public async Task<List<Teacher>> GetAllTeachersAsync()
        {
            // A new context is opened per call, so nothing is cached between calls on this
            // singleton.
            using var context = new AppDbContext();
            // An empty table, or one where every teacher is deleted, gives an empty list.
            return await context.Teachers
                .Where(t => !t.IsDeleted)
                .OrderBy(t => t.FullName)
                .ToListAsync();
        }
    }
}
