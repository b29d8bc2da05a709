// Stand-in for the central server (see README): its whole state, held in memory, starting from
// seed.json. Every record keeps the time it last changed, which the pull filters on.
using System.Globalization;
using System.Text.Json;

namespace PosServer;

public record VersionInfo(string Version, string DownloadUrl);

public class Category
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime ChangedAtUtc { get; set; }
}

public class Product
{
    public Guid Id { get; set; }
    public Guid CategoryId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public string? Barcode { get; set; }
    public string? StockCode { get; set; }
    public string? ImageUrl { get; set; }
    public int StockQuantity { get; set; }
    public int CriticalStockThreshold { get; set; }
    public bool TrackStock { get; set; }
    public DateTime ChangedAtUtc { get; set; }
}

public class Person
{
    public Guid Id { get; set; }
    public string SubjectType { get; set; } = "Student";
    public string TypeLabel { get; set; } = "Öğrenci";
    public int SchoolNumber { get; set; }
    public string? NfcCardUid { get; set; }
    public string FullName { get; set; } = "";
    public string? ClassName { get; set; }
    public decimal Balance { get; set; }
    public decimal? DailySpendingLimit { get; set; }
    public List<Guid> BlockedProductIds { get; set; } = new();
    public DateTime ChangedAtUtc { get; set; }

    public bool IsStaff => SubjectType == "Staff";
    public string Identifier => IsStaff ? ClassName ?? "Personel" : $"Okul No: {SchoolNumber}";
}

public class Seed
{
    public VersionInfo Version { get; set; } = new("1.0.0", "");
    public List<Category> Categories { get; set; } = new();
    public List<Product> Products { get; set; } = new();
    public List<Person> Students { get; set; } = new();
}

public record TopUpBody(string? CardUid, Guid SubjectId, decimal Amount, string? PaymentMethod);
public record DeductBody(string? CardUid, Guid SubjectId, decimal Amount, string? Reason);
public record PushedItem(Guid ProductId, int Quantity);
public record PushedSale(Guid IdempotencyKey, Guid? StudentId, decimal TotalAmount, DateTime SoldAtUtc, List<PushedItem>? Items);
public record PushedTopUp(Guid IdempotencyKey, Guid StudentId, decimal Amount);
public record PushBody(List<PushedSale>? Sales, List<PushedTopUp>? TopUps);
public record RefundBody(Guid SaleId);

public class ServerState
{
    private class HeldSale
    {
        public Guid? StudentId { get; init; }
        public decimal TotalAmount { get; init; }
        public DateTime SoldAtUtc { get; init; }
        public bool Refunded { get; set; }
    }

    private readonly object _lock = new();
    private readonly Seed _data;
    private readonly HashSet<Guid> _appliedKeys = new();
    private readonly Dictionary<Guid, HeldSale> _sales = new();
    private DateTime _lastChange;
    private int _receiptCounter;

    private ServerState(Seed data)
    {
        _data = data;
        var now = Now();
        _data.Categories.ForEach(c => c.ChangedAtUtc = now);
        _data.Products.ForEach(p => p.ChangedAtUtc = now);
        _data.Students.ForEach(s => s.ChangedAtUtc = now);
    }

    public static ServerState Load(string seedPath)
        => new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!);

    public VersionInfo Version => _data.Version;

    /// <summary>
    /// By id when given, else by card UID (any case) or school number.
    /// </summary>
    public object Inquiry(string query, Guid? subjectId)
    {
        lock (_lock)
        {
            var q = query.Trim();
            var person = subjectId.HasValue
                ? _data.Students.FirstOrDefault(s => s.Id == subjectId.Value)
                : _data.Students.FirstOrDefault(s => string.Equals(s.NfcCardUid, q, StringComparison.OrdinalIgnoreCase)
                                                   || (!s.IsStaff && s.SchoolNumber.ToString() == q));
            if (person == null) return new { found = false };

            var todaySpent = _sales.Values
                .Where(x => x.StudentId == person.Id && !x.Refunded && x.SoldAtUtc.ToLocalTime().Date == DateTime.Today)
                .Sum(x => x.TotalAmount);
            return new
            {
                found = true,
                subjectId = person.Id,
                subjectType = person.SubjectType,
                typeLabel = person.TypeLabel,
                fullName = person.FullName,
                schoolNumber = person.SchoolNumber,
                identifier = person.Identifier,
                className = person.ClassName ?? (person.IsStaff ? "Okul Personeli" : "Belirtilmemiş"),
                cardUid = person.NfcCardUid ?? "",
                balance = person.Balance,
                dailyLimit = person.DailySpendingLimit,
                todaySpent,
                remainingDailyLimit = person.DailySpendingLimit.HasValue ? Math.Max(0m, person.DailySpendingLimit.Value - todaySpent) : (decimal?)null,
                blockedProducts = BlockedProducts(person)
            };
        }
    }

    /// <summary>
    /// Part of the name or class, part of the school number, or the whole card UID.
    /// </summary>
    public List<object> Search(string query)
    {
        lock (_lock)
        {
            var q = query.Trim();
            return _data.Students
                .Where(s => s.FullName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                         || (s.ClassName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                         || (!s.IsStaff && s.SchoolNumber.ToString().Contains(q))
                         || string.Equals(s.NfcCardUid, q, StringComparison.OrdinalIgnoreCase))
                .Select(s => (object)new
                {
                    id = s.Id,
                    subjectType = s.SubjectType,
                    typeLabel = s.TypeLabel,
                    fullName = s.FullName,
                    identifier = s.Identifier,
                    subDetail = s.ClassName ?? (s.IsStaff ? "Okul Personeli" : "Sınıf Belirtilmemiş"),
                    cardUid = s.NfcCardUid ?? "",
                    balance = s.Balance
                })
                .ToList();
        }
    }

    public object TopUp(TopUpBody body) => ChangeBalance(body.SubjectId, body.CardUid, body.Amount, (person, previous) => new
    {
        success = true,
        message = "Bakiye yüklendi.",
        receiptNo = NextReceiptNo("TOP"),
        previousBalance = previous,
        topUpAmount = body.Amount,
        newBalance = person.Balance,
        customerName = person.FullName,
        paymentMethod = body.PaymentMethod ?? "",
        timestamp = DateTime.Now.ToString("s")
    });

    public object Deduct(DeductBody body) => ChangeBalance(body.SubjectId, body.CardUid, -body.Amount, (person, previous) => new
    {
        success = true,
        message = "Bakiye düşüldü.",
        receiptNo = NextReceiptNo("DUS"),
        previousBalance = previous,
        deductAmount = body.Amount,
        newBalance = person.Balance,
        customerName = person.FullName,
        reason = body.Reason ?? "",
        timestamp = DateTime.Now.ToString("s")
    });

    /// <summary>
    /// Moves the person's balance by delta and answers with the balance it had before; a deduct
    /// above the balance is refused and changes nothing.
    /// </summary>
    private object ChangeBalance(Guid subjectId, string? cardUid, decimal delta, Func<Person, decimal, object> answer)
    {
        lock (_lock)
        {
            var person = FindPerson(subjectId, cardUid);
            if (person == null) return new { success = false, message = "Kişi bulunamadı." };
            if (delta < 0 && -delta > person.Balance) return new { success = false, message = "Yetersiz bakiye." };

            var previous = person.Balance;
            Move(person, delta);
            return answer(person, previous);
        }
    }

    /// <summary>
    /// Applies each key once: a sale takes its total off the person's balance and its items off
    /// the stock of products that track it; a top-up adds its amount (negative for a deduct).
    /// </summary>
    public object Push(PushBody body)
    {
        lock (_lock)
        {
            var processedSales = (body.Sales ?? new()).Select(sale => new
            {
                idempotencyKey = sale.IdempotencyKey,
                status = Apply(sale.IdempotencyKey, sale.StudentId, () =>
                {
                    if (sale.StudentId.HasValue) Move(FindPerson(sale.StudentId.Value, null)!, -sale.TotalAmount);
                    foreach (var item in sale.Items ?? new())
                    {
                        var product = _data.Products.FirstOrDefault(p => p.Id == item.ProductId && p.TrackStock);
                        if (product == null) continue;
                        product.StockQuantity -= item.Quantity;
                        product.ChangedAtUtc = Now();
                    }
                    _sales[sale.IdempotencyKey] = new HeldSale { StudentId = sale.StudentId, TotalAmount = sale.TotalAmount, SoldAtUtc = sale.SoldAtUtc.ToUniversalTime() };
                })
            }).ToList();

            var processedTopUps = (body.TopUps ?? new()).Select(topUp => new
            {
                idempotencyKey = topUp.IdempotencyKey,
                status = Apply(topUp.IdempotencyKey, topUp.StudentId, () => Move(FindPerson(topUp.StudentId, null)!, topUp.Amount))
            }).ToList();

            return new { processedSales, processedTopUps };
        }
    }

    /// <summary>
    /// Everything changed after lastSyncUtc, or everything without it.
    /// </summary>
    public object Pull(string? lastSyncUtc)
    {
        lock (_lock)
        {
            var since = string.IsNullOrWhiteSpace(lastSyncUtc)
                ? DateTime.MinValue
                : DateTime.Parse(lastSyncUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return new
            {
                serverTimeUtc = Now().ToString("O"),
                categories = _data.Categories.Where(c => c.ChangedAtUtc > since).Select(c => new { id = c.Id, name = c.Name }),
                products = _data.Products.Where(p => p.ChangedAtUtc > since).Select(p => new
                {
                    id = p.Id,
                    categoryId = p.CategoryId,
                    categoryName = _data.Categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "Genel",
                    name = p.Name,
                    price = p.Price,
                    barcode = p.Barcode,
                    stockCode = p.StockCode,
                    imageUrl = p.ImageUrl,
                    stockQuantity = p.StockQuantity,
                    criticalStockThreshold = p.CriticalStockThreshold,
                    trackStock = p.TrackStock
                }),
                students = _data.Students.Where(s => s.ChangedAtUtc > since).Select(s => new
                {
                    id = s.Id,
                    subjectType = s.SubjectType,
                    typeLabel = s.TypeLabel,
                    schoolNumber = s.SchoolNumber,
                    nfcCardUid = s.NfcCardUid,
                    fullName = s.FullName,
                    className = s.ClassName,
                    cachedBalance = s.Balance,
                    dailySpendingLimit = s.DailySpendingLimit,
                    blockedProducts = BlockedProducts(s)
                })
            };
        }
    }

    /// <summary>
    /// Refunds a held sale once; a sale paid from a balance gives its amount back.
    /// </summary>
    public IResult Refund(RefundBody body)
    {
        lock (_lock)
        {
            if (!_sales.TryGetValue(body.SaleId, out var sale)) return Results.NotFound(new { message = "Satış bulunamadı." });
            if (sale.Refunded) return Results.BadRequest(new { message = "Bu satış zaten geri alınmış." });

            sale.Refunded = true;
            if (sale.StudentId.HasValue) Move(FindPerson(sale.StudentId.Value, null)!, sale.TotalAmount);
            return Results.Ok(new { success = true, message = "Satış geri alındı." });
        }
    }

    private string Apply(Guid key, Guid? studentId, Action apply)
    {
        if (_appliedKeys.Contains(key)) return "AlreadyProcessed";
        if (studentId.HasValue && FindPerson(studentId.Value, null) == null) return "Failed";
        apply();
        _appliedKeys.Add(key);
        return "Success";
    }

    private Person? FindPerson(Guid subjectId, string? cardUid)
        => subjectId != Guid.Empty
            ? _data.Students.FirstOrDefault(s => s.Id == subjectId)
            : _data.Students.FirstOrDefault(s => !string.IsNullOrWhiteSpace(cardUid) && string.Equals(s.NfcCardUid, cardUid.Trim(), StringComparison.OrdinalIgnoreCase));

    private void Move(Person person, decimal amount)
    {
        person.Balance += amount;
        person.ChangedAtUtc = Now();
    }

    private List<object> BlockedProducts(Person person)
        => person.BlockedProductIds
            .Select(id => (object)new { productId = id, productName = _data.Products.FirstOrDefault(p => p.Id == id)?.Name ?? "" })
            .ToList();

    private string NextReceiptNo(string prefix) => $"{prefix}-{DateTime.Now:yyyyMMddHHmmss}-{++_receiptCounter}";

    /// <summary>
    /// Strictly increasing, so a change never shares its time with the serverTimeUtc of an
    /// earlier pull.
    /// </summary>
    private DateTime Now() => _lastChange = DateTime.UtcNow > _lastChange ? DateTime.UtcNow : _lastChange.AddTicks(1);
}
