/*
 * Describes one teacher, with contact details, specialization, pay rate and currency, and the
 * active and deleted flags.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    /// <summary>
    /// موديل المعلم / Teacher data model
    /// </summary>
    public class Teacher
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [StringLength(100)]
        public string FullName { get; set; } = string.Empty;

        [Required]
        public string PhoneNumber { get; set; } = string.Empty;

        public string Specialization { get; set; } = "تحفيظ"; // e.g. تحفيظ, تجويد, تفسير, لغة عربية

        /// <summary>
        /// ClassSession carries its own HourlyRate and Currency, so a session can hold a rate apart
        /// from this base one.
        /// </summary>
        public decimal HourlyRate { get; set; } = 0.0m; // Base hourly wage

        public string? Currency { get; set; }

        public DateTime JoinDate { get; set; } = DateTime.Now;

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// As in Student, IsDeleted is kept separate from IsActive.
        /// </summary>
        public bool IsDeleted { get; set; } = false;

        public string? Notes { get; set; }

        public string? Email { get; set; }
    }
}
