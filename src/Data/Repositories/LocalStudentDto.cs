/*
 * Holds one row of the local Students table, with property names matching its columns so Dapper
 * can map them.
 */
using System;

namespace MitaRix.DesktopPos.Data.Repositories
{
    public class LocalStudentDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// These defaults equal the column defaults, so new objects agree with rows stored without
        /// these values.
        /// </summary>
        public string SubjectType { get; set; } = "Student";
        public string TypeLabel { get; set; } = "Öğrenci";
        public int SchoolNumber { get; set; }
        public string? NfcCardUid { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string? ClassName { get; set; }
        public decimal CachedBalance { get; set; }
        public decimal? DailySpendingLimit { get; set; }
        public decimal TodaySpentLocally { get; set; }
        public string UpdatedAtUtc { get; set; } = string.Empty;
    }
}
