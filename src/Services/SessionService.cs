/*
 * Reads class sessions from the database for the pages and the tests, with each session's teacher
 * and student attached.
 */
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    public class SessionService
    {
        /// <summary>
        /// Every session with its teacher and student loaded, by date.
        /// </summary>
        public async Task<List<ClassSession>> GetAllSessionsAsync()
        {
            // The context is created per call and disposed on return, so this singleton keeps no
            // context between calls.
            using var context = new AppDbContext();
            // Both Include calls are needed for callers to use session.Teacher or session.Student,
            // since the context is gone by then.
            return await context.ClassSessions
                .Include(s => s.Teacher)
                .Include(s => s.Student)
                .OrderBy(s => s.SessionDate)
                .ToListAsync();
        }
    }
}
