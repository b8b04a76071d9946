/*
 * Records one payment by a student for a package of sessions, with its amount, currency, validity
 * period, session count and length, and whether it is postpaid and collected.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalmeRex.Data.Models
{
    public class Subscription
    {
        [Key]
        public int Id { get; set; }

        public int StudentId { get; set; }
        [ForeignKey("StudentId")]
        public Student? Student { get; set; }

        public decimal AmountPaid { get; set; }

        public string? Currency { get; set; }

        public DateTime PaymentDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Each default reads DateTime.Now separately, and AddMonths clamps to the last day of the
        /// month, so a start on day 31 ends on day 30 or earlier.
        /// </summary>
        public DateTime ValidUntil { get; set; } = DateTime.Now.AddMonths(1);

        public string PaymentMethod { get; set; } = "نقدي";

        public int TotalSessions { get; set; } = 30; // e.g., 30, 45, 60
        public int SessionDurationMinutes { get; set; } = 60; // e.g., 30, 45, 60, 90, 120
        public bool IsPostpaid { get; set; } = false;

        public bool IsCollected { get; set; } = true;
    }
}
