/*
 * Records one lesson between a teacher and a student: when it happens, how long it runs in hours,
 * the hourly rate and currency it is valued in, and its attendance status. Once paid, it also
 * links to the payroll transaction whose IncludedSessions collection it belongs to.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    /// <summary>
    /// EF Core stores enum values as their underlying integers by default, so reordering or
    /// inserting members changes the meaning of rows already saved.
    /// </summary>
    public enum SessionStatus
    {
        Scheduled,
        Attended,
        Absent,
        Cancelled,
        AbsentRefund,
        AbsentDeduct
    }

    public class ClassSession
    {
        [Key]
        public int Id { get; set; }

        public DateTime SessionDate { get; set; } = DateTime.Now;

        public int TeacherId { get; set; }
        [ForeignKey("TeacherId")]
        public Teacher? Teacher { get; set; }

        public int StudentId { get; set; }
        [ForeignKey("StudentId")]
        public Student? Student { get; set; }

        public string Topic { get; set; } = string.Empty;

        public double DurationHours { get; set; } = 1.0; // e.g. 1.0 for 1 hour, 1.5 for 90 mins, 0.5 for 30 mins

        public decimal HourlyRate { get; set; } = 0.0m;

        public SessionStatus Status { get; set; } = SessionStatus.Scheduled;

        public string? Currency { get; set; } // To allow independent segregation of balances

        public bool IsPaidToTeacher { get; set; } = false;

        public long? PayrollTransactionId { get; set; }
        [ForeignKey("PayrollTransactionId")]
        public virtual PayrollTransaction? PayrollTransaction { get; set; } 

        // Report & Subscription fields
        public string? StudentReport { get; set; }
        public int? StarRating { get; set; }
        /// <summary>
        /// This is only a nullable id, with no navigation property here.
        /// </summary>
        public int? SubscriptionId { get; set; } // Binds this session to a specific subscription/period
    }
}
