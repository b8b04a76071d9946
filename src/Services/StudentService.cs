/*
 * Lists active students for the UI. Rows with the soft-delete flag set stay in the table and are
 * filtered out of the list.
 */
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    public class StudentService
    {
        /// <summary>
        /// Students not marked deleted, by name.
        /// </summary>
        public async Task<List<Student>> GetAllStudentsAsync()
        {
            // The context lives for this call only, so the singleton holds no database state.
            using var context = new AppDbContext();
            // With no rows, or with every row deleted, this returns an empty list, not null.
            return await context.Students
                .Where(s => !s.IsDeleted)
                .OrderBy(s => s.FullName)
                .ToListAsync();
        }
    }
}
