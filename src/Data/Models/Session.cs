using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    /// <summary>
    /// This type has no DbSet in AppDbContext.
    /// </summary>
    public class Session
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int StudentId { get; set; }

        [ForeignKey("StudentId")]
        public Student? Student { get; set; }

        [Required]
        public int TeacherId { get; set; }

        public DateTime ScheduledTime { get; set; }

        public string TeacherName { get; set; } = string.Empty; // Keep for backward compat or display snapshot

        /// <summary>
        /// Status is free text compared as exact strings, so any change in spelling stops matching
        /// rows already stored.
        /// </summary>
        public string Status { get; set; } = "قادمة"; // "قادمة" (Upcoming), "مكتمل"(Completed), "ملغي"(Cancelled)

        public string? LessonNotes { get; set; } // Record of Memorized Suras / Notes
    }
}
