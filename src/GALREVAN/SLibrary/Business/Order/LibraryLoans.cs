/*
 * Runs lending, renewing, returning and overdue marking for library copies, all kept as order line
 * items. ProcessLineItems creates one line per copy, marks the copy OnLoan and sets its due time
 * from a circulation policy. Renewals move DueAt on and count up, and returns put the copy back
 * OnShelf and mark the line returned. A line is open while its status is borrowing or overdue, and
 * the scheduled status change turns borrowing lines past their due time into overdue ones. The
 * Loans helpers give the services one application-scoped line query, one open-loan check and one
 * way of stamping status, user and time.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SLibrary.Business.CirculationPolicy;
using GALREVAN.SLibrary.Business.Node.Variant;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Node;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.Order
{
    /// <summary>
    /// Open lists the statuses that count as an unreturned loan, and the open-loan filters here
    /// check against it.
    /// </summary>
    public static class LoanStatus
    {
        public const string Borrowing = "borrowing";
        public const string Overdue = "overdue";
        public const string Returned = "returned";
        public static readonly string[] Open = [Borrowing, Overdue];
    }

    public class CommandLineItemModel
    {
        /// <summary>"borrow", "borrow-onsite", "return" or "borrow-extend".</summary>
        public string Command { get; set; }
        /// <summary>The reader: the reader card's id as text.</summary>
        public string CustomerId { get; set; }
        /// <summary>
        /// Read by lending, which drops duplicate codes; returns and renewals read LineItemIds
        /// instead.
        /// </summary>
        public List<string> VariantCodes { get; set; } = [];
        public List<Guid> LineItemIds { get; set; } = [];
        /// <summary>
        /// The lending policy; renewal falls back to it only for lines that carry no policy of
        /// their own.
        /// </summary>
        public Guid? CirculationPolicyId { get; set; }
    }

    public class RenewalInfoModel
    {
        public Guid LineItemId { get; set; }
        public int RenewalCount { get; set; }
        public int RemainingRenewals { get; set; }
        public DateTime DueAt { get; set; }
        /// <summary>The due date a renewal would give, when one is still allowed.</summary>
        public DateTime? NextDueAt { get; set; }
    }

    public static class Loans
    {
        /// <summary>
        /// The loan queries here start from this, which limits lines to one application.
        /// </summary>
        public static IQueryable<OrderLineItemEntity> LineItems(this DbContext db, Guid applicationId) =>
            db.Set<OrderLineItemEntity>().Where(x => x.ApplicationId == applicationId);

        /// <summary>The open loans with these ids; one that is unknown or returned is refused.</summary>
        public static async Task<List<OrderLineItemEntity>> OpenLoansAsync(this DbContext db, Guid applicationId, ICollection<Guid> ids)
        {
            // The whole request is refused with LoanNotOpen unless every distinct id matched an
            // open line. Ids [a, a, b] count as 2, so if b is returned or unknown only 1 line
            // comes back and the call throws; an empty id list also throws because no lines are
            // found.
            var items = await db.LineItems(applicationId).Where(x => ids.Contains(x.Id) && LoanStatus.Open.Contains(x.Status)).ToListAsync();
            if (items.Count == 0 || items.Count != ids.Distinct().Count()) throw new ArgumentException("LoanNotOpen");
            return items;
        }

        /// <summary>
        /// A null status keeps the current one, so the same call serves both status changes and
        /// plain stamping; UpdatedAt is always UTC.
        /// </summary>
        public static void Touch(this OrderLineItemEntity item, RequestUser user, string status = null)
        {
            item.Status = status ?? item.Status;
            item.UpdatedBy = user.UserId;
            item.UpdatedAt = DateTime.UtcNow;
        }
    }

    public class LibraryReturnService(SLibraryDbContext db, IOrderLineItemRepository lineItems)
    {
        public async Task<List<OrderLineItemEntity>> ReturnAsync(CommandLineItemModel model, Guid applicationId, RequestUser user)
        {
            // All lines are checked open first, so one returned or unknown id stops the call
            // before any copy changes.
            var items = await db.OpenLoansAsync(applicationId, model.LineItemIds);
            var copies = items.Select(x => x.VariantId).ToList();
            // Copies are loaded in one query by the lines' VariantIds and put back on the shelf; a
            // line whose copy is not found is still marked returned.
            foreach (var copy in await db.Rows<VariantEntity>(applicationId).Where(x => copies.Contains(x.Id)).ToListAsync())
                copy.Status = VariantStatus.OnShelf;
            foreach (var item in items)
            {
                item.Touch(user, LoanStatus.Returned);
                // ReturnedAt reuses the UpdatedAt stamp that Touch just set, so both hold the same
                // instant; GetInfoAsync treats a non-null ReturnedAt as no renewals left.
                item.ReturnedAt = item.UpdatedAt;
            }
            // One save stores both the copies and the lines.
            await db.SaveChangesAsync();
            return items;
        }

        /// <summary>
        /// Asks only for returned lines of this reader; a null customerId is passed on as an empty
        /// string.
        /// </summary>
        public Task<Pagination<OrderLineItemEntity>> GetHistoryAsync(Guid applicationId, string customerId, int page, int pageSize) =>
            lineItems.ListAllAsync(applicationId, new()
            {
                CustomerId = customerId ?? string.Empty, Statuses = [LoanStatus.Returned], CurrentPage = page, PageSize = pageSize
            });

        /// <summary>
        /// No status list is passed, only the copy's code, with null turned into an empty string.
        /// </summary>
        public Task<Pagination<OrderLineItemEntity>> GetVariantCirculationHistoryAsync(Guid applicationId, string barcode, int page, int pageSize) =>
            lineItems.ListAllAsync(applicationId, new() { VariantCode = barcode ?? string.Empty, CurrentPage = page, PageSize = pageSize });
    }

    public class LibraryRenewalService(SLibraryDbContext db, ICirculationPolicyService policies)
    {
        /// <summary>Moves each loan's due date on by its policy's renewal days, up to the policy's limit.</summary>
        public async Task<List<OrderLineItemEntity>> RenewAsync(CommandLineItemModel model, Guid applicationId, RequestUser user)
        {
            // Every id must be an open loan before any renewal is counted.
            var items = await db.OpenLoansAsync(applicationId, model.LineItemIds);
            foreach (var item in items)
            {
                // The line's own policy wins over the request's; with neither, Guid.Empty is
                // looked up.
                var policy = await policies.GetByIdAsync(applicationId, item.CirculationPolicyId ?? model.CirculationPolicyId ?? Guid.Empty);
                // One loan over its limit throws before SaveChangesAsync, so this call saves
                // nothing, not even loans renewed earlier in the loop. With MaxRenewals 2, a loan
                // can be renewed at RenewalCount 0 and 1 but not at 2.
                if (item.RenewalCount >= policy.MaxRenewals) throw new ArgumentException("RenewalLimitReached");
                // The new due date counts from the old one, not from today: due on the 10th with
                // RenewalDays 7 gives the 17th.
                item.DueAt = item.DueAt.AddDays(policy.RenewalDays);
                item.RenewalCount++;
                // An overdue loan becomes borrowing again only if the new due date lies in the
                // future; otherwise its status stays as it was, though the update stamp is still
                // set.
                item.Touch(user, item.DueAt > DateTime.UtcNow ? LoanStatus.Borrowing : item.Status);
            }
            await db.SaveChangesAsync();
            return items;
        }

        /// <summary>The loan's renewals under the given policy (its own when none is given).</summary>
        public async Task<RenewalInfoModel> GetInfoAsync(Guid applicationId, Guid lineItemId, Guid circulationPolicyId)
        {
            // Any line of the application is accepted here, open or returned.
            var item = await db.LineItems(applicationId).FirstOrDefaultAsync(x => x.Id == lineItemId)
                       ?? throw new ArgumentException("LineItemNotFound");
            // Guid.Empty means use the line's own policy, which is itself looked up as Guid.Empty
            // when the line has none.
            var policy = await policies.GetByIdAsync(applicationId,
                circulationPolicyId == Guid.Empty ? item.CirculationPolicyId ?? Guid.Empty : circulationPolicyId);
            // Example: MaxRenewals 3 and RenewalCount 1 give 2 remaining; a count already above
            // MaxRenewals is clamped to 0, and a returned loan always has 0, which also leaves
            // NextDueAt null.
            var remaining = item.ReturnedAt == null ? Math.Max(policy.MaxRenewals - item.RenewalCount, 0) : 0;
            return new RenewalInfoModel
            {
                LineItemId = item.Id, RenewalCount = item.RenewalCount, RemainingRenewals = remaining, DueAt = item.DueAt,
                NextDueAt = remaining > 0 ? item.DueAt.AddDays(policy.RenewalDays) : null
            };
        }
    }

    public interface ILibraryOrderStatusService
    {
        /// <summary>The ids among those given whose loans are still open.</summary>
        Task<List<string>> LibraryOrderCheckStatus(Guid applicationId, List<string> lineItemIds);
    }

    public class LibraryOrderStatusService(SLibraryDbContext db) : ILibraryOrderStatusService
    {
        /// <summary>
        /// Ids that are not valid GUIDs become Guid.Empty instead of throwing, and a null list acts
        /// as empty. The open ids come back in the order the database returns them, each once, as
        /// text in the default lowercase Guid format, so they need not follow the input's order or
        /// casing.
        /// </summary>
        public async Task<List<string>> LibraryOrderCheckStatus(Guid applicationId, List<string> lineItemIds)
        {
            var ids = (lineItemIds ?? []).Select(x => Guid.TryParse(x, out var id) ? id : Guid.Empty).ToList();
            var open = await db.LineItems(applicationId).Where(x => ids.Contains(x.Id) && LoanStatus.Open.Contains(x.Status))
                .Select(x => x.Id).ToListAsync();
            return open.Select(x => x.ToString()).ToList();
        }
    }
}

namespace GALREVAN.SLibrary.Business.ProcessLineItem
{
    public interface IProcessLineItemsService
    {
        Task<List<OrderLineItemEntity>> ProcessLineItems(CommandLineItemModel model, Guid applicationId, RequestUser user);
    }

    /// <summary>
    /// Lends copies on the shelf to a reader in one order: "borrow" due after the policy's loan days,
    /// "borrow-onsite" to read on site, due by the end of the day (UTC).
    /// </summary>
    public class ProcessLineItemsService(SLibraryDbContext db, IVariantService variants, ICirculationPolicyService policies)
        : IProcessLineItemsService
    {
        public async Task<List<OrderLineItemEntity>> ProcessLineItems(CommandLineItemModel model, Guid applicationId, RequestUser user)
        {
            // A null model also falls into the default arm, because model?.Command is then null,
            // so the later uses of model are reached only with a known command.
            var onSite = model?.Command switch
            {
                "borrow" => false,
                "borrow-onsite" => true,
                _ => throw new ArgumentException("UnknownCommand")
            };
            if (string.IsNullOrWhiteSpace(model.CustomerId)) throw new ArgumentException("CustomerRequired");
            // Only an on-site loan may go without a policy, and its lines then store a null
            // CirculationPolicyId; an ordinary loan without a policy id looks up Guid.Empty.
            var policy = onSite && model.CirculationPolicyId == null
                ? null : await policies.GetByIdAsync(applicationId, model.CirculationPolicyId ?? Guid.Empty);
            // One timestamp and one order id are shared by all lines of the request.
            var now = DateTime.UtcNow;
            var orderId = Guid.NewGuid();
            var items = new List<OrderLineItemEntity>();
            // Distinct means a code scanned twice lends the copy once. A copy that is not on the
            // shelf throws before the save, so no line of this request is stored.
            foreach (var code in model.VariantCodes.Distinct())
            {
                var copy = await variants.FindByCodeAsync(applicationId, code);
                if (copy.Status != VariantStatus.OnShelf) throw new ArgumentException("VariantNotOnShelf");
                copy.Status = VariantStatus.OnLoan;
                // On site, now at 14:30 UTC on day D gives a due time of the last tick of D,
                // 23:59:59.9999999; otherwise it is now plus the policy's LoanDays, so 14 days
                // later at the same time of day. CustomerId is stored as given, and
                // GetUnreturnedOnSiteBooksAsync matches it against the card id's text.
                items.Add(new OrderLineItemEntity
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, OrderId = orderId, CustomerId = model.CustomerId,
                    VariantId = copy.Id, VariantCode = copy.Code, CirculationPolicyId = policy?.Id, Status = LoanStatus.Borrowing,
                    BorrowedAt = now, DueAt = onSite ? now.Date.AddDays(1).AddTicks(-1) : now.AddDays(policy.LoanDays),
                    IsOnSite = onSite, CreatedBy = user.UserId
                });
            }
            // Only an empty VariantCodes list gets here, since each code either adds a line or
            // throws.
            if (items.Count == 0) throw new ArgumentException("NoVariantToLend");
            // Lines are added only after every code has passed, then saved in one call.
            db.AddRange(items);
            await db.SaveChangesAsync();
            return items;
        }
    }
}

namespace GALREVAN.SLibrary.Business.StatusChangeSchedule
{
    public interface IStatusChangeLineItemsService
    {
        Task<List<OrderLineItemEntity>> PatchUpdateStatusLineItemAsync(Guid applicationId, DateTime now, Guid userId, bool dryRun);
    }

    /// <summary>Open loans due before now become overdue; a dry run answers them without saving.</summary>
    public class StatusChangeLineItemsService(SLibraryDbContext db) : IStatusChangeLineItemsService
    {
        public async Task<List<OrderLineItemEntity>> PatchUpdateStatusLineItemAsync(Guid applicationId, DateTime now, Guid userId, bool dryRun)
        {
            // Only borrowing lines are picked, so loans already overdue are not stamped again. now
            // is converted to UTC to compare with the UTC due times set by lending, and a Local or
            // Unspecified value is treated as local time.
            var late = await db.LineItems(applicationId).Where(x => x.Status == LoanStatus.Borrowing && x.DueAt < now.ToUniversalTime()).ToListAsync();
            // The statuses change on the loaded entities even in a dry run; only the save is
            // skipped, so the returned list shows what a real run would mark.
            late.ForEach(item => item.Touch(new RequestUser { UserId = userId }, LoanStatus.Overdue));
            if (!dryRun) await db.SaveChangesAsync();
            return late;
        }
    }
}
