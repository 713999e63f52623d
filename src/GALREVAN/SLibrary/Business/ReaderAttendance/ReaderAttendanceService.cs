/*
 * Records reader visits by card: check-in opens a visit for a known card, and check-out closes the
 * card's open visit. The staff member's id and name are stored for each side. A visit is open
 * while CheckOutAt is null, and GetCurrentActiveSessionAsync finds that visit by card number for
 * both check-in and check-out. The service also lists visits by card and check-in time, and finds
 * a reader's on-site loans that are still open by matching loan lines against the card id's text.
 */
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Entities;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.ReaderAttendance.Models
{
    public class ReaderCheckInRequestModel
    {
        public string CardNumber { get; set; }
    }

    public class ReaderCheckOutRequestModel : ReaderCheckInRequestModel;

    public class ReaderAttendanceQueryModel : PaginationRequest
    {
        public string CardNumber { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.ReaderAttendance
{
    public interface IReaderAttendanceService
    {
        Task<ReaderVisitEntity> CheckInAsync(Guid applicationId, Guid userId, string userName, ReaderCheckInRequestModel model);
        Task<ReaderVisitEntity> CheckOutAsync(Guid applicationId, Guid userId, string userName, ReaderCheckOutRequestModel model);
        Task<ReaderVisitEntity> GetCurrentActiveSessionAsync(Guid applicationId, string cardNumber);
        Task<List<OrderLineItemEntity>> GetUnreturnedOnSiteBooksAsync(Guid applicationId, string cardNumber, Guid? readerCardId);
        Task<(List<ReaderVisitEntity>, int)> ListAsync(Guid applicationId, ReaderAttendanceQueryModel query);
    }

    /// <summary>Reader visits: one open visit per reader, opened and closed by a staff member.</summary>
    public class ReaderAttendanceService(SLibraryDbContext db) : IReaderAttendanceService
    {
        public async Task<ReaderVisitEntity> CheckInAsync(Guid applicationId, Guid userId, string userName, ReaderCheckInRequestModel model)
        {
            // The card must exist; its id, code and name are copied onto the visit.
            var card = await db.Rows<UserCardEntity>(applicationId).FirstOrDefaultAsync(x => x.Code == model.CardNumber)
                       ?? throw new ArgumentException("UserCardNotFound");
            // A second check-in for the same card is refused while its visit is open.
            if (await GetCurrentActiveSessionAsync(applicationId, card.Code) != null) throw new ArgumentException("ReaderAlreadyCheckedIn");
            return await db.InsertAsync(applicationId, new ReaderVisitEntity
            {
                UserCardId = card.Id, CardNumber = card.Code, ReaderName = card.FullName, CheckInAt = DateTime.UtcNow,
                CheckInBy = userId, CheckInByName = userName
            });
        }

        public async Task<ReaderVisitEntity> CheckOutAsync(Guid applicationId, Guid userId, string userName, ReaderCheckOutRequestModel model)
        {
            // A card number with no open visit, whether or not the card exists, gives
            // NoActiveVisit.
            var visit = await GetCurrentActiveSessionAsync(applicationId, model.CardNumber) ?? throw new ArgumentException("NoActiveVisit");
            (visit.CheckOutAt, visit.CheckOutBy, visit.CheckOutByName) = (DateTime.UtcNow, userId, userName);
            return await db.UpdateAsync(visit);
        }

        /// <summary>
        /// Returns null when the card has no open visit, and both check-in and check-out depend on
        /// that null.
        /// </summary>
        public Task<ReaderVisitEntity> GetCurrentActiveSessionAsync(Guid applicationId, string cardNumber) =>
            db.Rows<ReaderVisitEntity>(applicationId).FirstOrDefaultAsync(x => x.CardNumber == cardNumber && x.CheckOutAt == null);

        /// <summary>The reader's open on-site loans; the card id stands in for the number when given.</summary>
        public async Task<List<OrderLineItemEntity>> GetUnreturnedOnSiteBooksAsync(Guid applicationId, string cardNumber, Guid? readerCardId)
        {
            // A given readerCardId skips the card lookup; otherwise the card number must match a
            // card. Lending stores the reader's card id as text in CustomerId, so the id is turned
            // into its string form to compare with that column.
            var reader = (readerCardId ?? (await db.Rows<UserCardEntity>(applicationId).FirstOrDefaultAsync(x => x.Code == cardNumber))?.Id
                          ?? throw new ArgumentException("UserCardNotFound")).ToString();
            return await db.LineItems(applicationId)
                .Where(x => x.CustomerId == reader && x.IsOnSite && LoanStatus.Open.Contains(x.Status)).ToListAsync();
        }

        public async Task<(List<ReaderVisitEntity>, int)> ListAsync(Guid applicationId, ReaderAttendanceQueryModel query)
        {
            // From and To bound CheckInAt inclusively and are each skipped when null; the newest
            // visits come first.
            var page = await db.Rows<ReaderVisitEntity>(applicationId)
                .Where(x => (query.CardNumber == null || x.CardNumber == query.CardNumber)
                            && (query.From == null || x.CheckInAt >= query.From) && (query.To == null || x.CheckInAt <= query.To))
                .OrderByDescending(x => x.CheckInAt).ToPaginationAsync(query);
            // Only the page's rows and the total count are passed back.
            return (page.Content, page.TotalRecords);
        }
    }
}
