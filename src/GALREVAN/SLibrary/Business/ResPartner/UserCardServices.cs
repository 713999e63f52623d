/*
 * Manages reader cards: filtered listing, saving with a unique code, lookup, deletion, and paying
 * off what card holders owe in bulk. A card's id serves as the reader id on reader-finance
 * invoices. BatchPayDebtAsync uses it to find each card's open dues and pays them through
 * IReaderFinanceService, so every payment meets the same checks as a single payment.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.ReaderFinance;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public enum UserCardStatus
    {
        Active,
        Locked,
        Expired
    }

    /// <summary>A reader's card; an empty Id asks for a new one. Code is the card number.</summary>
    public class UserCardRequestModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string FullName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public Guid? LibraryId { get; set; }
        public UserCardStatus Status { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    public class UserCardQueryModel : KeywordQueryModel
    {
        public UserCardStatus? Status { get; set; }
    }

    public class UserCardBatchPaymentRequestModel
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<Guid> UserCardIds { get; set; } = [];
        public Guid? PaymentTypeId { get; set; }
        public bool UseDeposit { get; set; }
    }

    public class UserCardDebtPaymentModel
    {
        public Guid UserCardId { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Sum of the full dues paid on this card's invoices; zero when nothing was owed.
        /// </summary>
        public decimal Paid { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard
{
    public interface IUserCardServices
    {
        Task<Pagination<UserCardEntity>> FilterAsync(Guid applicationId, UserCardQueryModel query);
        Task<UserCardEntity> SaveAsync(Guid applicationId, UserCardRequestModel model, RequestUser actor);
        Task<UserCardEntity> GetByIdAsync(Guid applicationId, Guid id);
        Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor);
        Task<List<UserCardDebtPaymentModel>> BatchPayDebtAsync(Guid applicationId, UserCardBatchPaymentRequestModel model, RequestUser actor);
    }

    public class UserCardServices(SLibraryDbContext db, IReaderFinanceService finance) : IUserCardServices
    {
        public const string NotFound = "UserCardNotFound";

        /// <summary>
        /// A null Status means any status. The keyword is matched on code and full name, and
        /// results are sorted by code.
        /// </summary>
        public Task<Pagination<UserCardEntity>> FilterAsync(Guid applicationId, UserCardQueryModel query) =>
            db.Rows<UserCardEntity>(applicationId).Where(x => query.Status == null || x.Status == query.Status)
                .WhereKeyword(query.Keyword, x => x.Code, x => x.FullName).OrderBy(x => x.Code).ToPaginationAsync(query);

        public async Task<UserCardEntity> SaveAsync(Guid applicationId, UserCardRequestModel model, RequestUser actor)
        {
            // A blank code and a code used by another card both throw UserCardCodeTaken. For a new
            // card the Id is Guid.Empty, so the x.Id check excludes nothing and any existing card
            // with that code counts.
            if (string.IsNullOrWhiteSpace(model.Code) ||
                await db.Rows<UserCardEntity>(applicationId).AnyAsync(x => x.Code == model.Code && x.Id != model.Id))
                throw new ArgumentException("UserCardCodeTaken");
            // An empty Id inserts a new card. Otherwise the existing card is loaded, throwing
            // UserCardNotFound if it is absent, and refilled from the model.
            return model.Id == Guid.Empty
                ? await db.InsertAsync(applicationId, new UserCardEntity().Fill(model), actor.UserId)
                : await db.UpdateAsync((await GetByIdAsync(applicationId, model.Id)).Fill(model), actor.UserId);
        }

        public Task<UserCardEntity> GetByIdAsync(Guid applicationId, Guid id) => db.FindOrThrowAsync<UserCardEntity>(applicationId, id, NotFound);

        public async Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor)
        {
            await db.RemoveAsync<UserCardEntity>(applicationId, ids, NotFound);
            return true;
        }

        /// <summary>Pays, for each card, all its reader still owes, through the reader-finance payment rules; all or nothing.</summary>
        public async Task<List<UserCardDebtPaymentModel>> BatchPayDebtAsync(Guid applicationId, UserCardBatchPaymentRequestModel model, RequestUser actor)
        {
            // One transaction covers all the payments. If any MakePaymentAsync call throws, for
            // example with DepositInsufficient, the transaction is disposed without a commit and
            // the earlier payments roll back.
            await using var transaction = await db.Database.BeginTransactionAsync();
            var cards = await db.FindAllAsync<UserCardEntity>(applicationId, model.UserCardIds, NotFound);
            var result = new List<UserCardDebtPaymentModel>();
            foreach (var card in cards)
            {
                var paid = new UserCardDebtPaymentModel { UserCardId = card.Id, Code = card.Code };
                // Due is filtered after the reader's invoices are loaded, and each remaining
                // invoice is paid its full Due.
                foreach (var invoice in (await db.Rows<ReaderInvoiceEntity>(applicationId).Where(x => x.ReaderId == card.Id).ToListAsync())
                         .Where(x => x.Due > 0))
                {
                    // With UseDeposit, each payment checks the free deposit at that moment, so
                    // earlier invoices use up deposit that later ones need. Example: free 50 and
                    // dues of 30 and 30 pay the first invoice and fail on the second, undoing
                    // both.
                    var payment = new ReaderInvoicePaymentRequest { Amount = invoice.Due, PaymentTypeId = model.PaymentTypeId, UseDeposit = model.UseDeposit };
                    // Added before the call, but a failed call aborts the whole batch, so the
                    // totals are returned only when every payment succeeded.
                    paid.Paid += payment.Amount;
                    await finance.MakePaymentAsync(applicationId, invoice.Id, payment, actor.UserId);
                }
                result.Add(paid);
            }
            await transaction.CommitAsync();
            return result;
        }
    }
}
