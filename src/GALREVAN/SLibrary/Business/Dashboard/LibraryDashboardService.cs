/*
 * Builds one summary of an application's figures: records, copies, copies on loan, overdue loans,
 * reader cards, visits and money due. Summaries are cached under a key built from the application
 * id, so each application has its own entry. Each figure comes from a separate query, and the
 * queries run one after another.
 */
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Node;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.SLibrary.Business.Dashboard;

public class LibraryDashboardSummary
{
    public int Records { get; set; }
    public int Copies { get; set; }
    public int CopiesOnLoan { get; set; }
    public int OverdueLoans { get; set; }
    public int Readers { get; set; }
    public int VisitsToday { get; set; }
    public int ReadersInside { get; set; }
    public decimal MoneyDue { get; set; }
    public DateTime GeneratedAt { get; set; }
}

public interface ILibraryDashboardService
{
    Task<LibraryDashboardSummary> GetSummaryAsync(Guid applicationId, bool refresh);
}

/// <summary>The application's counts, kept in memory for five minutes unless a refresh is asked for.</summary>
public class LibraryDashboardService(SLibraryDbContext db, IMemoryCache cache) : ILibraryDashboardService
{
    public async Task<LibraryDashboardSummary> GetSummaryAsync(Guid applicationId, bool refresh)
    {
        var key = $"library-dashboard:{applicationId}";
        // With refresh the cache is not read, but the newly computed summary still replaces the
        // cached entry.
        if (!refresh && cache.TryGetValue(key, out LibraryDashboardSummary kept)) return kept;
        // One UTC instant serves as the cut-off for every figure and is stamped as GeneratedAt.
        var now = DateTime.UtcNow;
        // Overdue loans have an open status and a due time before now. Visits today are check-ins
        // since UTC midnight: at 14:30 UTC, check-ins from 00:00 UTC onward count. Readers inside
        // are visits with no check-out, whatever day they began. Money due is summed in memory
        // after every invoice row is loaded.
        var summary = new LibraryDashboardSummary
        {
            Records = await db.Rows<FilenetRecordEntity>(applicationId).CountAsync(),
            Copies = await db.Rows<VariantEntity>(applicationId).CountAsync(),
            CopiesOnLoan = await db.Rows<VariantEntity>(applicationId).CountAsync(x => x.Status == VariantStatus.OnLoan),
            OverdueLoans = await db.LineItems(applicationId).CountAsync(x => LoanStatus.Open.Contains(x.Status) && x.DueAt < now),
            Readers = await db.Rows<UserCardEntity>(applicationId).CountAsync(),
            VisitsToday = await db.Rows<ReaderVisitEntity>(applicationId).CountAsync(x => x.CheckInAt >= now.Date),
            ReadersInside = await db.Rows<ReaderVisitEntity>(applicationId).CountAsync(x => x.CheckOutAt == null),
            MoneyDue = (await db.Rows<ReaderInvoiceEntity>(applicationId).ToListAsync()).Sum(x => x.Due),
            GeneratedAt = now
        };
        // Set both stores the summary under the application's key and returns it, so the fresh
        // summary is cached and answered in one step.
        return cache.Set(key, summary, TimeSpan.FromMinutes(5));
    }
}
