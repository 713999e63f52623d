/*
 * Moves library copies between libraries through transfer orders. Dispatch takes on-shelf copies
 * at the source, marks them in transit and inserts one order with an item per copy. Receipt works
 * by copy id or by copy code: it stamps the named items, puts those copies on the destination's
 * shelf, and sets the order to partly or fully received with a single SaveChangesAsync. Transfer
 * and return orders are kept apart by IsReturn, which is set at dispatch, and each receive and
 * list method sees only orders of its own kind.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Node;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    /// <summary>
    /// Dispatched is the zero value, so a newly inserted order has it without the status being set.
    /// </summary>
    public enum TransferOrderStatus
    {
        Dispatched,
        PartlyReceived,
        Received
    }

    public class EligibleVariantQueryModel : KeywordQueryModel
    {
        public Guid? LibraryId { get; set; }
    }

    public class DispatchTransferRequestModel
    {
        public Guid SourceLibraryId { get; set; }
        public Guid DestinationLibraryId { get; set; }
        public List<Guid> VariantIds { get; set; } = [];
    }

    public class ReceiveTransferRequestModel
    {
        public Guid TransferOrderId { get; set; }
        public List<Guid> VariantIds { get; set; } = [];
    }

    public class ReceiveReturnOrderRequestModel : ReceiveTransferRequestModel;

    public class ReceiveTransferV2RequestModel
    {
        public Guid TransferOrderId { get; set; }
        public List<string> VariantCodes { get; set; } = [];
    }

    public class TransferOrderQueryModel : PaginationRequest
    {
        /// <summary>Orders from or to this library.</summary>
        public Guid? LibraryId { get; set; }
        public TransferOrderStatus? Status { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }

    public class ReturnOrderQueryModel : TransferOrderQueryModel;

    public interface IInterLibraryTransferService
    {
        Task<Pagination<VariantEntity>> GetEligibleVariantsAsync(Guid applicationId, EligibleVariantQueryModel query, RequestUser user);
        Task<TransferOrderEntity> DispatchTransferAsync(Guid applicationId, DispatchTransferRequestModel request, RequestUser user);
        Task<TransferOrderEntity> ReceiveTransferAsync(Guid applicationId, ReceiveTransferRequestModel request, RequestUser user);
        Task<TransferOrderEntity> ReceiveTransferV2Async(Guid applicationId, ReceiveTransferV2RequestModel request, RequestUser user);
        Task<Pagination<TransferOrderEntity>> GetTransferOrdersAsync(Guid applicationId, TransferOrderQueryModel query, RequestUser user);
        Task<Pagination<TransferOrderEntity>> GetReturnOrdersAsync(Guid applicationId, ReturnOrderQueryModel query, RequestUser user);
        Task<TransferOrderEntity> ReceiveReturnOrderAsync(Guid applicationId, ReceiveReturnOrderRequestModel request, RequestUser user);
    }

    /// <summary>
    /// Copies on the shelf go in transit from one library to another and stand there once received. An
    /// order that sends every copy to its home library is a return order.
    /// </summary>
    public class InterLibraryTransferService(SLibraryDbContext db) : IInterLibraryTransferService
    {
        /// <summary>
        /// Only copies at the given library with status OnShelf can be sent, and the keyword is
        /// matched on Code and Title.
        /// </summary>
        public Task<Pagination<VariantEntity>> GetEligibleVariantsAsync(Guid applicationId, EligibleVariantQueryModel query, RequestUser user) =>
            db.Rows<VariantEntity>(applicationId).Where(x => x.LibraryId == query.LibraryId && x.Status == VariantStatus.OnShelf)
                .WhereKeyword(query.Keyword, x => x.Code, x => x.Title).OrderBy(x => x.Code).ToPaginationAsync(query);

        public async Task<TransferOrderEntity> DispatchTransferAsync(Guid applicationId, DispatchTransferRequestModel request, RequestUser user)
        {
            // Duplicate ids are removed so that a copy named twice is still counted once against
            // the loaded copies.
            var ids = request.VariantIds.Distinct().ToList();
            var copies = await db.Rows<VariantEntity>(applicationId).Where(x =>
                ids.Contains(x.Id) && x.LibraryId == request.SourceLibraryId && x.Status == VariantStatus.OnShelf).ToListAsync();
            // The dispatch is all or nothing: asking for [a, b] when b is on loan or at another
            // library loads one copy, 1 ≠ 2, and the whole call fails before any copy changes. An
            // empty request fails too.
            if (ids.Count == 0 || copies.Count != ids.Count) throw new ArgumentException("VariantNotEligible");
            copies.ForEach(x => x.Status = VariantStatus.InTransit);
            // The code is TR followed by the UTC time down to milliseconds. IsReturn is true only
            // when the home library of every dispatched copy is the destination.
            return await db.InsertAsync(applicationId, new TransferOrderEntity
            {
                Code = $"TR{DateTime.UtcNow:yyyyMMddHHmmssfff}", SourceLibraryId = request.SourceLibraryId,
                DestinationLibraryId = request.DestinationLibraryId, IsReturn = copies.All(x => x.HomeLibraryId == request.DestinationLibraryId),
                DispatchedBy = user.UserId, DispatchedAt = DateTime.UtcNow,
                Items = copies.Select(x => new TransferOrderItem { VariantId = x.Id, VariantCode = x.Code }).ToList()
            });
        }

        /// <summary>
        /// Matches items by copy id, compared as text, and finds only orders that are not returns.
        /// </summary>
        public Task<TransferOrderEntity> ReceiveTransferAsync(Guid applicationId, ReceiveTransferRequestModel request, RequestUser user) =>
            ReceiveAsync(applicationId, request.TransferOrderId, false, request.VariantIds.Select(x => x.ToString()), x => x.VariantId.ToString(), user);

        /// <summary>
        /// Matches items by the copy code stored on each item at dispatch.
        /// </summary>
        public Task<TransferOrderEntity> ReceiveTransferV2Async(Guid applicationId, ReceiveTransferV2RequestModel request, RequestUser user) =>
            ReceiveAsync(applicationId, request.TransferOrderId, false, request.VariantCodes, x => x.VariantCode, user);

        /// <summary>
        /// Runs the same receipt but finds only return orders, so a plain transfer order id fails
        /// here with TransferOrderNotFound.
        /// </summary>
        public Task<TransferOrderEntity> ReceiveReturnOrderAsync(Guid applicationId, ReceiveReturnOrderRequestModel request, RequestUser user) =>
            ReceiveAsync(applicationId, request.TransferOrderId, true, request.VariantIds.Select(x => x.ToString()), x => x.VariantId.ToString(), user);

        public Task<Pagination<TransferOrderEntity>> GetTransferOrdersAsync(Guid applicationId, TransferOrderQueryModel query, RequestUser user) =>
            Orders(applicationId, query, false);

        public Task<Pagination<TransferOrderEntity>> GetReturnOrdersAsync(Guid applicationId, ReturnOrderQueryModel query, RequestUser user) =>
            Orders(applicationId, query, true);

        /// <summary>
        /// LibraryId matches either end of the order, From and To are inclusive bounds on
        /// DispatchedAt, null filters apply nothing, and the newest dispatch comes first.
        /// </summary>
        private Task<Pagination<TransferOrderEntity>> Orders(Guid applicationId, TransferOrderQueryModel query, bool isReturn) =>
            db.Rows<TransferOrderEntity>(applicationId).Where(x => x.IsReturn == isReturn
                    && (query.LibraryId == null || x.SourceLibraryId == query.LibraryId || x.DestinationLibraryId == query.LibraryId)
                    && (query.Status == null || x.Status == query.Status)
                    && (query.From == null || x.DispatchedAt >= query.From) && (query.To == null || x.DispatchedAt <= query.To))
                .OrderByDescending(x => x.DispatchedAt).ToPaginationAsync(query);

        /// <summary>The destination receives the order's copies named by the keys; each stands there, back on the shelf.</summary>
        private async Task<TransferOrderEntity> ReceiveAsync(Guid applicationId, Guid orderId, bool isReturn, IEnumerable<string> keys,
            Func<TransferOrderItem, string> key, RequestUser user)
        {
            // An order of the other kind is treated as missing.
            var order = await db.Rows<TransferOrderEntity>(applicationId).FirstOrDefaultAsync(x => x.Id == orderId && x.IsReturn == isReturn)
                        ?? throw new ArgumentException("TransferOrderNotFound");
            var now = DateTime.UtcNow;
            // Repeated keys are collapsed, and any key that matches no item of the order stops the
            // call with VariantNotInOrder.
            var items = keys.Distinct().Select(k => order.Items.FirstOrDefault(x => key(x) == k) ?? throw new ArgumentException("VariantNotInOrder")).ToList();
            // An empty key list and any item already received are both refused with
            // VariantAlreadyReceived, so nothing is received twice and one such item rejects the
            // whole request.
            if (items.Count == 0 || items.Any(x => x.ReceivedAt != null)) throw new ArgumentException("VariantAlreadyReceived");
            items.ForEach(x => x.ReceivedAt = now);
            var ids = items.Select(x => x.VariantId).ToList();
            // Only the copies named by the received items are loaded and changed; the order's
            // other copies stay as they were.
            foreach (var copy in await db.Rows<VariantEntity>(applicationId).Where(x => ids.Contains(x.Id)).ToListAsync())
                (copy.LibraryId, copy.Status) = (order.DestinationLibraryId, VariantStatus.OnShelf);
            // Example: an order of 3 items that receives 2 becomes PartlyReceived; receiving the
            // third later leaves every item received, so the order becomes Received.
            order.Status = order.Items.All(x => x.ReceivedAt != null) ? TransferOrderStatus.Received : TransferOrderStatus.PartlyReceived;
            (order.ReceivedBy, order.ReceivedAt) = (user.UserId, now);
            // One save writes the items, copies and order together. ReceivedBy and ReceivedAt were
            // just overwritten, so they hold the latest receipt.
            await db.SaveChangesAsync();
            return order;
        }
    }
}

namespace GALREVAN.SLibrary.Entities
{
    using GALREVAN.SLibrary.Business.InterLibraryTransfer;

    public class TransferOrderEntity : ITenantEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public Guid SourceLibraryId { get; set; }
        public Guid DestinationLibraryId { get; set; }
        /// <summary>Brings copies back to their home library.</summary>
        public bool IsReturn { get; set; }
        public TransferOrderStatus Status { get; set; }
        public Guid DispatchedBy { get; set; }
        public DateTime DispatchedAt { get; set; }
        /// <summary>
        /// ReceivedBy and ReceivedAt stay null until the first receipt and afterwards show the most
        /// recent one.
        /// </summary>
        public Guid? ReceivedBy { get; set; }
        public DateTime? ReceivedAt { get; set; }
        public List<TransferOrderItem> Items { get; set; } = [];
    }

    /// <summary>A copy of a transfer order, kept as JSON in the order's row.</summary>
    public class TransferOrderItem
    {
        public Guid VariantId { get; set; }
        public string VariantCode { get; set; }
        public DateTime? ReceivedAt { get; set; }
    }
}
