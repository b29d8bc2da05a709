/*
 * Reads and updates a local Students table and its ProductRestrictions rows with Dapper, on
 * connections from ILocalDatabase. Search returns light result rows, while both Find methods send
 * one matching row to BuildInquiryModelAsync, which adds the student's blocked products and the
 * remaining daily limit. AdjustBalanceLocallyAsync applies balance and spending changes after
 * local activity. UpsertStudentsAsync writes a batch in one transaction, adjusting each incoming
 * balance by unsynced outbox rows, and then rebuilds the restriction lists it was given. Ids are
 * stored as GUID text and parsed back when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Data.Repositories
{
    public class LocalStudentRepository : ILocalStudentRepository
    {
        /// <summary>
        /// Each method opens its own connection from this and disposes it when it returns.
        /// </summary>
        private readonly ILocalDatabase _database;

        public LocalStudentRepository(ILocalDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Returns up to 40 rows whose name, class or school number contains the trimmed query. The
        /// card UID is compared for exact equality with the upper-cased query, so a stored UID
        /// matches only if it is stored in upper case.
        /// </summary>
        public async Task<List<CustomerSearchResult>> SearchAccountsLocallyAsync(string query)
        {
            using var conn = _database.CreateConnection();
            var cleanQuery = query.Trim();
            var upperQuery = cleanQuery.ToUpperInvariant();

            var sql = @"
            SELECT Id, SubjectType, TypeLabel, SchoolNumber, NfcCardUid, FullName, ClassName, CachedBalance
            FROM Students
            WHERE FullName LIKE '%' || @Query || '%'
               OR CAST(SchoolNumber AS TEXT) LIKE '%' || @Query || '%'
               OR NfcCardUid = @Upper
               OR ClassName LIKE '%' || @Query || '%'
            LIMIT 40;";

            var results = await conn.QueryAsync<dynamic>(sql, new { Query = cleanQuery, Upper = upperQuery });

            var list = new List<CustomerSearchResult>();
            foreach (var r in results)
            {
                // A null SubjectType counts as "Student". Staff rows show their ClassName as the
                // identifier in place of the school number.
                var subType = (string)r.SubjectType ?? "Student";
                var subLabel = (string)r.TypeLabel ?? (subType == "Staff" ? "Personel" : "Öğrenci");
                int schoolNum = Convert.ToInt32(r.SchoolNumber);
                var identifier = $"Okul No: {schoolNum}";
                if (subType == "Staff")
                {
                    identifier = (string)r.ClassName ?? "Personel";
                }

                list.Add(new CustomerSearchResult
                {
                    Id = System.Guid.TryParse((string)r.Id, out var gId) ? gId : System.Guid.Empty,
                    SubjectType = subType,
                    TypeLabel = subLabel,
                    FullName = (string)r.FullName,
                    Identifier = identifier,
                    SubDetail = (string)r.ClassName ?? (subType == "Staff" ? "Okul Personeli" : "Sınıf Belirtilmemiş"),
                    CardUid = (string)r.NfcCardUid ?? "",
                    Balance = (decimal)r.CachedBalance
                });
            }

            return list;
        }

        /// <summary>
        /// Matches an exact upper-cased card UID, an exact school number or a name substring. LIMIT
        /// 1 has no ORDER BY, so when several rows match, the query does not fix which one is
        /// returned. Returns null when nothing matches.
        /// </summary>
        public async Task<WalletInquiryModel?> FindStudentAsync(string cardUidOrSchoolNo)
        {
            using var conn = _database.CreateConnection();
            var cleanQuery = cardUidOrSchoolNo.Trim();
            var upperQuery = cleanQuery.ToUpperInvariant();

            var sql = @"
            SELECT Id, SubjectType, TypeLabel, SchoolNumber, NfcCardUid, FullName, ClassName, CachedBalance, DailySpendingLimit, TodaySpentLocally
            FROM Students
            WHERE NfcCardUid = @UpperUid 
               OR CAST(SchoolNumber AS TEXT) = @Query
               OR FullName LIKE '%' || @Query || '%'
            LIMIT 1;";

            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { UpperUid = upperQuery, Query = cleanQuery });
            if (row is null) return null;

            // The still-open connection is passed on so the restriction rows are read before it is
            // disposed.
            return await BuildInquiryModelAsync(conn, row);
        }

        public async Task<WalletInquiryModel?> FindStudentByIdAsync(System.Guid studentId)
        {
            using var conn = _database.CreateConnection();
            var sql = @"
            SELECT Id, SubjectType, TypeLabel, SchoolNumber, NfcCardUid, FullName, ClassName, CachedBalance, DailySpendingLimit, TodaySpentLocally
            FROM Students
            WHERE Id = @StudentId
            LIMIT 1;";

            // The GUID is compared in its ToString text form, the same form UpsertStudentsAsync
            // writes.
            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { StudentId = studentId.ToString() });
            if (row is null) return null;

            return await BuildInquiryModelAsync(conn, row);
        }

        public async Task<List<System.Guid>> GetBlockedProductIdsAsync(System.Guid studentId)
        {
            using var conn = _database.CreateConnection();
            var sql = "SELECT ProductId FROM ProductRestrictions WHERE StudentId = @StudentId;";
            var results = await conn.QueryAsync<string>(sql, new { StudentId = studentId.ToString() });
            // Guid.Parse throws if any stored ProductId is not GUID text.
            return results.Select(s => System.Guid.Parse(s)).ToList();
        }

        /// <summary>
        /// Both deltas are added, so negative values subtract, and each result is clamped at zero.
        /// For example, a balance of 5 with a delta of -8 becomes 0, not -3. An unknown id updates
        /// no row and raises no error.
        /// </summary>
        public async Task AdjustBalanceLocallyAsync(System.Guid studentId, decimal amountDelta, decimal spentDelta)
        {
            using var conn = _database.CreateConnection();
            var sql = @"
            UPDATE Students
            SET CachedBalance = MAX(0, CachedBalance + @AmountDelta),
                TodaySpentLocally = MAX(0, TodaySpentLocally + @SpentDelta),
                UpdatedAtUtc = @Now
            WHERE Id = @StudentId;";

            await conn.ExecuteAsync(sql, new
            {
                AmountDelta = amountDelta,
                SpentDelta = spentDelta,
                Now = System.DateTime.UtcNow.ToString("O"),
                StudentId = studentId.ToString()
            });
        }

        /// <summary>
        /// Students and restrictions are written in one transaction. If any statement throws, the
        /// transaction is disposed without Commit, which rolls back the whole batch.
        /// </summary>
        public async Task UpsertStudentsAsync(IEnumerable<LocalStudentDto> students, Dictionary<System.Guid, List<BlockedProductInfo>> restrictions)
        {
            using var conn = _database.CreateConnection();
            using var tx = conn.BeginTransaction();

            // Upsert Students
            var sqlStudent = @"
            INSERT INTO Students (Id, SubjectType, TypeLabel, SchoolNumber, NfcCardUid, FullName, ClassName, CachedBalance, DailySpendingLimit, TodaySpentLocally, UpdatedAtUtc)
            VALUES (@Id, @SubjectType, @TypeLabel, @SchoolNumber, @NfcCardUid, @FullName, @ClassName, 
                    MAX(0, @CachedBalance - COALESCE((SELECT SUM(TotalAmount) FROM OutboxSales WHERE StudentId = @Id AND SyncStatus = 0), 0) + COALESCE((SELECT SUM(Amount) FROM OutboxTopUps WHERE StudentId = @Id AND SyncStatus = 0), 0)),
                    @DailySpendingLimit, 0, @UpdatedAtUtc)
            ON CONFLICT(Id) DO UPDATE SET
                SubjectType = excluded.SubjectType,
                TypeLabel = excluded.TypeLabel,
                SchoolNumber = excluded.SchoolNumber,
                NfcCardUid = excluded.NfcCardUid,
                FullName = excluded.FullName,
                ClassName = excluded.ClassName,
                CachedBalance = excluded.CachedBalance,
                DailySpendingLimit = excluded.DailySpendingLimit,
                UpdatedAtUtc = excluded.UpdatedAtUtc;";

            // Each inserted balance is the incoming balance minus unsynced (SyncStatus 0) outbox
            // sales plus unsynced top-ups, floored at zero. For example, 100 - 30 + 10 = 80, while
            // 20 with a pending sale of 30 stores 0. New rows start with TodaySpentLocally at 0.
            // On conflict that column is not in the SET list, so an existing row keeps its local
            // spending.
            foreach (var s in students)
            {
                // The label fallback checks the raw SubjectType, so a blank SubjectType also gets
                // the student label.
                await conn.ExecuteAsync(sqlStudent, new
                {
                    Id = s.Id.ToString(),
                    SubjectType = string.IsNullOrWhiteSpace(s.SubjectType) ? "Student" : s.SubjectType,
                    TypeLabel = string.IsNullOrWhiteSpace(s.TypeLabel) ? (s.SubjectType == "Staff" ? "Personel" : "Öğrenci") : s.TypeLabel,
                    SchoolNumber = s.SchoolNumber,
                    NfcCardUid = s.NfcCardUid,
                    FullName = s.FullName,
                    ClassName = s.ClassName,
                    CachedBalance = s.CachedBalance,
                    DailySpendingLimit = s.DailySpendingLimit,
                    UpdatedAtUtc = System.DateTime.UtcNow.ToString("O")
                }, tx);
            }

            // Rebuild Product Restrictions for these students
            var sqlDeleteRestr = "DELETE FROM ProductRestrictions WHERE StudentId = @StudentId;";
            var sqlInsertRestr = "INSERT INTO ProductRestrictions (Id, StudentId, ProductId, ProductName) VALUES (@Id, @StudentId, @ProductId, @ProductName);";

            // Only students that are keys in the dictionary have their restrictions deleted and
            // rewritten. A student missing from the dictionary keeps its old rows, and a key with
            // an empty list clears them. Each inserted row gets a fresh random Id.
            foreach (var kvp in restrictions)
            {
                var studentIdStr = kvp.Key.ToString();
                await conn.ExecuteAsync(sqlDeleteRestr, new { StudentId = studentIdStr }, tx);
                foreach (var p in kvp.Value)
                {
                    await conn.ExecuteAsync(sqlInsertRestr, new
                    {
                        Id = System.Guid.NewGuid().ToString(),
                        StudentId = studentIdStr,
                        ProductId = p.ProductId.ToString(),
                        ProductName = p.ProductName
                    }, tx);
                }
            }

            tx.Commit();
        }

        /// <summary>
        /// Expects the ten columns that both Find queries select. Guid.Parse throws if the stored
        /// Id is not GUID text.
        /// </summary>
        private static async Task<WalletInquiryModel> BuildInquiryModelAsync(System.Data.Common.DbConnection conn, dynamic row)
        {
            string sIdStr = row.Id;
            var studentId = System.Guid.Parse(sIdStr);
            string subType = row.SubjectType ?? "Student";
            decimal balance = Convert.ToDecimal(row.CachedBalance);
            // A null limit means no daily limit, and RemainingDailyLimit is then null as well.
            decimal? dailyLimit = row.DailySpendingLimit == null ? null : Convert.ToDecimal(row.DailySpendingLimit);
            decimal todaySpent = Convert.ToDecimal(row.TodaySpentLocally);

            // Fetch Product Restrictions
            var restrSql = "SELECT ProductId, ProductName FROM ProductRestrictions WHERE StudentId = @StudentId;";
            var restrictions = (await conn.QueryAsync<dynamic>(restrSql, new { StudentId = sIdStr }))
                .Select(x => new BlockedProductInfo
                {
                    ProductId = System.Guid.Parse((string)x.ProductId),
                    ProductName = (string)x.ProductName
                })
                .ToList();

            return new WalletInquiryModel
            {
                Found = true,
                SubjectType = subType,
                SubjectId = studentId,
                FullName = row.FullName,
                SchoolNumber = Convert.ToInt32(row.SchoolNumber),
                Identifier = subType != "Staff" ? $"Okul No: {row.SchoolNumber}" : (string)row.ClassName ?? "Personel",
                ClassName = (string)row.ClassName ?? (subType == "Staff" ? "Okul Personeli" : "Belirtilmemiş"),
                CardUid = row.NfcCardUid ?? "",
                Balance = balance,
                DailyLimit = dailyLimit,
                TodaySpent = todaySpent,
                RemainingDailyLimit = dailyLimit.HasValue ? System.Math.Max(0m, dailyLimit.Value - todaySpent) : null,
                BlockedProducts = restrictions
            };
        }
    }
}
