/*
 * Stores book acquisition orders for an application and recomputes each order's Total from its
 * lines whenever it is written. Requests are copied onto order entities. Create and update both
 * pass the filled entity through Totalled before it reaches the database, so the stored Total
 * follows the lines just written and not any earlier value. Listing filters by status and keyword
 * and puts the newest order date first.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.BookAcquisitionOrder;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models
{
    public class BookAcquisitionOrderRequest
    {
        public string Code { get; set; }
        public string Supplier { get; set; }
        public DateTime OrderDate { get; set; }
        /// <summary>
        /// New requests start as "draft" unless the caller sends another status; ListAsync compares
        /// this text exactly.
        /// </summary>
        public string Status { get; set; } = "draft";
        public List<BookAcquisitionOrderLine> Lines { get; set; } = [];
    }

    public class BookAcquisitionOrderLine
    {
        public string Title { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class BookAcquisitionOrderQuery : KeywordQueryModel
    {
        public string Status { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder
{
    public interface IBookAcquisitionOrderService
    {
        Task<Pagination<BookAcquisitionOrderEntity>> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query);
        Task<BookAcquisitionOrderEntity> GetAsync(Guid applicationId, Guid id);
        Task<BookAcquisitionOrderEntity> CreateAsync(Guid applicationId, BookAcquisitionOrderRequest model);
        Task<BookAcquisitionOrderEntity> UpdateAsync(Guid applicationId, Guid id, BookAcquisitionOrderRequest model);
        Task DeleteAsync(Guid applicationId, Guid id);
        Task DeleteAsync(Guid applicationId, Guid[] ids);
    }

    public class BookAcquisitionOrderService(SLibraryDbContext db) : IBookAcquisitionOrderService
    {
        private const string NotFound = "BookAcquisitionOrderNotFound";

        /// <summary>
        /// A null or empty Status lists every status, and the keyword is matched against Code and
        /// Supplier.
        /// </summary>
        public Task<Pagination<BookAcquisitionOrderEntity>> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query) =>
            db.Rows<BookAcquisitionOrderEntity>(applicationId)
                .Where(x => string.IsNullOrEmpty(query.Status) || x.Status == query.Status)
                .WhereKeyword(query.Keyword, x => x.Code, x => x.Supplier)
                .OrderByDescending(x => x.OrderDate).ToPaginationAsync(query);

        public Task<BookAcquisitionOrderEntity> GetAsync(Guid applicationId, Guid id) =>
            db.FindOrThrowAsync<BookAcquisitionOrderEntity>(applicationId, id, NotFound);

        public Task<BookAcquisitionOrderEntity> CreateAsync(Guid applicationId, BookAcquisitionOrderRequest model) =>
            db.InsertAsync(applicationId, Totalled(new BookAcquisitionOrderEntity().Fill(model)));

        public async Task<BookAcquisitionOrderEntity> UpdateAsync(Guid applicationId, Guid id, BookAcquisitionOrderRequest model) =>
            await db.UpdateAsync(Totalled((await GetAsync(applicationId, id)).Fill(model)));

        /// <summary>
        /// Delegates to the array overload, so single and batch deletes share one not-found code.
        /// </summary>
        public Task DeleteAsync(Guid applicationId, Guid id) => DeleteAsync(applicationId, [id]);

        public Task DeleteAsync(Guid applicationId, Guid[] ids) =>
            db.RemoveAsync<BookAcquisitionOrderEntity>(applicationId, ids, NotFound);

        /// <summary>
        /// A null line list is replaced by an empty one, which totals 0. Each line adds Quantity
        /// times UnitPrice: lines of 2 at 10.50 and 3 at 4.00 give 21.00 + 12.00 = 33.00.
        /// </summary>
        private static BookAcquisitionOrderEntity Totalled(BookAcquisitionOrderEntity order)
        {
            order.Lines ??= [];
            order.Total = order.Lines.Sum(line => line.Quantity * line.UnitPrice);
            return order;
        }
    }
}
