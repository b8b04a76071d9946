using System;
using System.ComponentModel.DataAnnotations;

namespace DalmeRex.Data.Models
{
    public class Expense
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// A decimal can never be null, so [Required] never rejects a value here. Zero and negative
        /// amounts still pass.
        /// </summary>
        [Required]
        public decimal Amount { get; set; }

        public string? Currency { get; set; } // To allow independent segregation of balances

        [Required]
        [MaxLength(150)]
        public string Category { get; set; } = ""; // e.g. المكتب, بدلات, استهلاك, الإنترنت

        public DateTime ExpenseDate { get; set; } = DateTime.Now;

        [MaxLength(100)]
        public string PaymentMethod { get; set; } = "نقدي"; // e.g. نقدي, تحويل, إنستا باي, محفظة

        [MaxLength(500)]
        public string? Description { get; set; }
    }
}
