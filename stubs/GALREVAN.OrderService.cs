// Stand-in for the maker's order service (GALREVAN.BaseService, GALREVAN.OrderService), which cannot be
// had: only the members this program calls, written from their callers. Line items are rows of the
// program's one database.
using GALREVAN.BaseService.Entities.Interfaces;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseService.Entities.Interfaces
{
    /// <summary>One line of an order: here, one copy lent to one reader.</summary>
    public interface ILineItem;
}

namespace GALREVAN.OrderService.Entities
{
    public class OrderLineItemEntity : ILineItem
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid OrderId { get; set; }
        public string CustomerId { get; set; }
        public Guid VariantId { get; set; }
        public string VariantCode { get; set; }
        public Guid? CirculationPolicyId { get; set; }
        public string Status { get; set; }
        public DateTime BorrowedAt { get; set; }
        public DateTime DueAt { get; set; }
        public DateTime? ReturnedAt { get; set; }
        public int RenewalCount { get; set; }
        public bool IsOnSite { get; set; }
        public Guid? CreatedBy { get; set; }
        public Guid? UpdatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}

namespace GALREVAN.OrderService.Business
{
    public class OrderLineItemQueryModel : PaginationRequest
    {
        public string CustomerId { get; set; }
        public string VariantCode { get; set; }
        public List<string> Statuses { get; set; }
    }

    public interface IOrderLineItemRepository
    {
        /// <summary>The application's line items by customer, copy code and status, newest first.</summary>
        Task<Pagination<OrderLineItemEntity>> ListAllAsync(Guid applicationId, OrderLineItemQueryModel query);
    }

    public class OrderLineItemRepository(DbContext db) : IOrderLineItemRepository
    {
        public Task<Pagination<OrderLineItemEntity>> ListAllAsync(Guid applicationId, OrderLineItemQueryModel query)
        {
            var statuses = query.Statuses ?? [];
            return db.Set<OrderLineItemEntity>()
                .Where(x => x.ApplicationId == applicationId
                            && (query.CustomerId == null || x.CustomerId == query.CustomerId)
                            && (query.VariantCode == null || x.VariantCode == query.VariantCode)
                            && (statuses.Count == 0 || statuses.Contains(x.Status)))
                .OrderByDescending(x => x.BorrowedAt).ToPaginationAsync(query);
        }
    }
}
