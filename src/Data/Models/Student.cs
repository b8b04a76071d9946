/*
 * Describes one enrolled student, with contact numbers, age, join date, level and memorization
 * progress.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    /// <summary>
    /// موديل الطالب / Student data model
    /// </summary>
    public class Student
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// FullName must be present and at most 100 characters long to pass validation.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string FullName { get; set; } = string.Empty;

        [Required]
        public string PhoneNumber { get; set; } = string.Empty;

        public string? ParentPhoneNumber { get; set; }

        public int Age { get; set; }

        public DateTime JoinDate { get; set; } = DateTime.Now;

        public string CurrentLevel { get; set; } = "مبتدئ"; // e.g. مبتدئ, متوسط, متقدم

        public string MemorizedJuz { get; set; } = "0"; // 0 to 30
        
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// IsDeleted is a flag separate from IsActive. A row kept with it set still satisfies the
        /// foreign keys, which the context enforces, of sessions and subscriptions that reference
        /// it.
        /// </summary>
        public bool IsDeleted { get; set; } = false;

        public string? Notes { get; set; }

        public string? Email { get; set; }
    }
}
