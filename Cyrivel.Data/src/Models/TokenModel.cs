/*
 * Carries one token record. It holds the key and owning user, a usage Count, a Start time with
 * ValidDuration and ValidTill, billing and payment flags whose dates stay null until they are set,
 * and company name, registration and code for display.
 */
using System;

namespace Cyrivel.Data.Models
{
    public class TokenModel
    {
        public long TokenId { get; set; }
        public int TokenKey { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public int CompanyId { get; set; }
        public int Count { get; set; }
        public DateTime Start { get; set; }
        public int ValidDuration { get; set; }
        public bool Billed { get; set; }
        public DateTime? BilledDate { get; set; }
        public bool Paid { get; set; }
        public DateTime? PaidDate { get; set; }
        public DateTime ValidTill { get; set; }
        public string Remarks { get; set; }
        public string CompanyName { get; set; }
        public string CompanyReg { get; set; }
        public string CompanyCode { get; set; }
        public bool Valid { get; set; }
    }
}
