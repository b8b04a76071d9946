using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    /// <summary>
    /// Represents a financial transaction where a teacher is paid for a specific set of classes.
    /// This acts as an immutable general ledger checkpoint. 
    /// Once a payroll transaction is added, the system shouldn't recalculate it based on new trial settings.
    /// </summary>
    public class PayrollTransaction
    {
        /// <summary>
        /// Named Id, so EF treats it as the key by convention.
        /// </summary>
        public long Id { get; set; }

        public int TeacherId { get; set; }
        
        [ForeignKey("TeacherId")]
        public virtual Teacher? Teacher { get; set; }

        [Required]
        public decimal Amount { get; set; }

        public string? Currency { get; set; } 

        public DateTime PaidDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Stored as a double, like ClassSession.DurationHours.
        /// </summary>
        public double TotalHours { get; set; }
        
        // Historical Snapshot for PDF Receipts (preserves exact state forever even if student is deleted)
        public string? TeacherNameSnapshot { get; set; }
        /// <summary>
        /// Both snapshot fields are nullable, so code that reads receipts must handle rows where
        /// they were never filled.
        /// </summary>
        public string? SessionsSnapshotJson { get; set; } // Detailed string of what sessions were paid

        // Navigation property to the specific sessions that were marked paid in this transaction
        public virtual ICollection<ClassSession> IncludedSessions { get; set; } = new List<ClassSession>();
    }
}
