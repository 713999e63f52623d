/*
 * Keeps a reader's money within an application: payment types, invoices with their payments,
 * refunds, voids and adjustments, and a deposit account, all stored as transaction rows scoped by
 * application id. Each change to what an invoice owes first passes OpenInvoiceAsync, and most also
 * pass PayableAsync. Payments, voids and approved adjustments then end in SettleAsync, which
 * recounts paid and adjusted amounts from the invoice's loaded transactions and adjustments and
 * picks its status. The deposit has no stored balance. DepositAsync sums the reader's deposit rows
 * on each call, so holds, releases, refunds and deposit payments are checked against a freshly
 * computed free or held amount.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Node;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.ReaderFinance;

public interface IReaderFinanceService
{
    Task<ReaderFinancialSummaryModel> GetFinancialSummaryAsync(Guid applicationId, Guid readerId);
    Task<List<ReaderPaymentTypeEntity>> GetPaymentTypesAsync(Guid applicationId, bool includeInactive);
    Task<ReaderPaymentTypeEntity> CreatePaymentTypeAsync(Guid applicationId, ReaderPaymentTypeUpsertRequest request, Guid userId);
    Task<ReaderPaymentTypeEntity> UpdatePaymentTypeAsync(Guid applicationId, Guid id, ReaderPaymentTypeUpsertRequest request, Guid userId);
    Task<bool> DeletePaymentTypeAsync(Guid applicationId, Guid id, Guid userId);
    Task<ReaderLoanLossModel> LookupLoanLossAsync(Guid applicationId, string copyCode, Guid readerId);
    Task<Pagination<ReaderInvoiceEntity>> ListInvoicesAsync(Guid applicationId, ReaderPaymentInvoiceQuery query);
    Task<ReaderInvoiceEntity> GetInvoiceAsync(Guid applicationId, Guid id);
    Task<ReaderInvoiceEntity> CreateInvoiceAsync(Guid applicationId, ReaderPaymentInvoiceCreateRequest request, Guid userId);
    Task<ReaderInvoiceEntity> MakePaymentAsync(Guid applicationId, Guid id, ReaderInvoicePaymentRequest request, Guid userId);
    Task<ReaderInvoiceEntity> CancelInvoiceAsync(Guid applicationId, Guid id, ReaderInvoiceCancelRequest request, Guid userId);
    Task<ReaderInvoiceEntity> RefundInvoiceAsync(Guid applicationId, Guid id, ReaderInvoiceRefundRequest request, Guid userId);
    Task<ReaderInvoiceEntity> VoidTransactionAsync(Guid applicationId, Guid id, ReaderTransactionVoidRequest request, Guid userId);
    Task<ReaderInvoiceAdjustmentEntity> ProposeAdjustmentAsync(Guid applicationId, Guid id, ReaderAdjustmentCreateRequest request, Guid userId);
    Task<ReaderInvoiceEntity> ApproveAdjustmentAsync(Guid applicationId, Guid id, Guid userId);
    Task<List<ReaderFinanceTransactionEntity>> ListDepositTransactionsAsync(Guid applicationId, Guid readerId);
    Task<ReaderFinanceTransactionEntity> TopUpDepositAsync(Guid applicationId, Guid readerId, ReaderDepositTopUpRequest request, Guid userId);
    Task<ReaderFinanceTransactionEntity> HoldDepositAsync(Guid applicationId, Guid readerId, ReaderDepositHoldRequest request, Guid userId);
    Task<ReaderFinanceTransactionEntity> ReleaseDepositAsync(Guid applicationId, Guid readerId, ReaderDepositReleaseRequest request, Guid userId);
    Task<ReaderFinanceTransactionEntity> RefundDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid userId);
}

/// <summary>
/// Invoices are due their amount less approved adjustments less payments not voided. A deposit's
/// balance is its top-ups less refunds and payments out of it; held money is set aside, the rest is free.
/// </summary>
public class ReaderFinanceService(SLibraryDbContext db) : IReaderFinanceService
{
    /// <summary>
    /// Error key shared by the payment-type update, the delete and the check on non-deposit
    /// payments. The failures this class raises itself are ArgumentExceptions that carry such a
    /// short key as their message.
    /// </summary>
    private const string PaymentTypeNotFound = "PaymentTypeNotFound";

    public async Task<ReaderFinancialSummaryModel> GetFinancialSummaryAsync(Guid applicationId, Guid readerId)
    {
        // All of the reader's invoices are loaded once, and the three totals are summed in memory.
        var invoices = await db.Rows<ReaderInvoiceEntity>(applicationId).Where(x => x.ReaderId == readerId).ToListAsync();
        var (balance, held, free) = await DepositAsync(applicationId, readerId);
        // TotalInvoiced leaves out cancelled invoices and TotalPaid leaves out refunded ones,
        // while TotalDue sums Due over every invoice. The deposit figures come straight from
        // DepositAsync.
        return new ReaderFinancialSummaryModel
        {
            TotalInvoiced = invoices.Where(x => x.Status != InvoiceStatus.Cancelled).Sum(x => x.Amount),
            TotalPaid = invoices.Where(x => x.Status != InvoiceStatus.Refunded).Sum(x => x.PaidAmount),
            TotalDue = invoices.Sum(x => x.Due),
            DepositBalance = balance, DepositHeld = held, DepositFree = free
        };
    }

    /// <summary>
    /// With includeInactive false only active types are returned; in both cases they are sorted by
    /// name.
    /// </summary>
    public Task<List<ReaderPaymentTypeEntity>> GetPaymentTypesAsync(Guid applicationId, bool includeInactive) =>
        db.Rows<ReaderPaymentTypeEntity>(applicationId).Where(x => includeInactive || x.IsActive).OrderBy(x => x.Name).ToListAsync();

    public Task<ReaderPaymentTypeEntity> CreatePaymentTypeAsync(Guid applicationId, ReaderPaymentTypeUpsertRequest request, Guid userId) =>
        db.InsertAsync(applicationId, new ReaderPaymentTypeEntity().Fill(request), userId);

    /// <summary>
    /// Loads the existing type or throws PaymentTypeNotFound, refills it from the request and saves
    /// it.
    /// </summary>
    public async Task<ReaderPaymentTypeEntity> UpdatePaymentTypeAsync(Guid applicationId, Guid id, ReaderPaymentTypeUpsertRequest request, Guid userId) =>
        await db.UpdateAsync((await db.FindOrThrowAsync<ReaderPaymentTypeEntity>(applicationId, id, PaymentTypeNotFound)).Fill(request), userId);

    public async Task<bool> DeletePaymentTypeAsync(Guid applicationId, Guid id, Guid userId)
    {
        // Returns true once RemoveAsync returns. The not-found key is passed to RemoveAsync for a
        // missing id, so this method never produces false itself.
        await db.RemoveAsync<ReaderPaymentTypeEntity>(applicationId, [id], PaymentTypeNotFound);
        return true;
    }

    /// <summary>
    /// Finds the reader's open loan of one copy and reports the copy's title and price together
    /// with the loan's borrow and due dates.
    /// </summary>
    public async Task<ReaderLoanLossModel> LookupLoanLossAsync(Guid applicationId, string copyCode, Guid readerId)
    {
        // A line item's customer id is a string, so the reader id is compared through ToString.
        // Only statuses in LoanStatus.Open count, and if several loans match, the first one
        // returned is used.
        var loan = await db.LineItems(applicationId).FirstOrDefaultAsync(x =>
                       x.VariantCode == copyCode && x.CustomerId == readerId.ToString() && LoanStatus.Open.Contains(x.Status))
                   ?? throw new ArgumentException("LoanNotFound");
        var copy = await db.FindOrThrowAsync<VariantEntity>(applicationId, loan.VariantId, "VariantNotFound");
        return new ReaderLoanLossModel
        {
            LineItemId = loan.Id, VariantId = copy.Id, VariantCode = copy.Code, Title = copy.Title, Price = copy.Price,
            BorrowedAt = loan.BorrowedAt, DueAt = loan.DueAt
        };
    }

    /// <summary>
    /// A null ReaderId or Status in the query means no filter on that field; the newest invoices
    /// come first, before paging.
    /// </summary>
    public Task<Pagination<ReaderInvoiceEntity>> ListInvoicesAsync(Guid applicationId, ReaderPaymentInvoiceQuery query) =>
        db.Rows<ReaderInvoiceEntity>(applicationId)
            .Where(x => (query.ReaderId == null || x.ReaderId == query.ReaderId) && (query.Status == null || x.Status == query.Status))
            .OrderByDescending(x => x.Audit.CreatedAt).ToPaginationAsync(query);

    /// <summary>
    /// Loads the transactions and adjustments with the invoice because SettleAsync recounts from
    /// these collections; a missing id throws InvoiceNotFound.
    /// </summary>
    public async Task<ReaderInvoiceEntity> GetInvoiceAsync(Guid applicationId, Guid id) =>
        await db.Rows<ReaderInvoiceEntity>(applicationId).Include(x => x.Transactions).Include(x => x.Adjustments)
            .FirstOrDefaultAsync(x => x.Id == id) ?? throw new ArgumentException("InvoiceNotFound");

    /// <summary>
    /// Only a positive amount is accepted. The method is not async, so an amount of zero or less
    /// throws at the call itself instead of inside the returned task.
    /// </summary>
    public Task<ReaderInvoiceEntity> CreateInvoiceAsync(Guid applicationId, ReaderPaymentInvoiceCreateRequest request, Guid userId) =>
        request.Amount > 0
            ? db.InsertAsync(applicationId, new ReaderInvoiceEntity().Fill(request), userId)
            : throw new ArgumentException("AmountInvalid");

    public async Task<ReaderInvoiceEntity> MakePaymentAsync(Guid applicationId, Guid id, ReaderInvoicePaymentRequest request, Guid userId)
    {
        // PayableAsync first rejects a closed invoice and any amount that is not above zero or is
        // above what is still due.
        var invoice = await PayableAsync(applicationId, id, request.Amount);
        // A deposit payment must fit in the free part of the deposit; otherwise the chosen payment
        // type must exist and be active. Example: with free 50 and due 80, an amount of 60 passes
        // PayableAsync but fails here with DepositInsufficient.
        if (request.UseDeposit)
        {
            if ((await DepositAsync(applicationId, invoice.ReaderId)).Free < request.Amount) throw new ArgumentException("DepositInsufficient");
        }
        else if (!await db.Rows<ReaderPaymentTypeEntity>(applicationId).AnyAsync(x => x.Id == request.PaymentTypeId && x.IsActive))
            throw new ArgumentException(PaymentTypeNotFound);
        // The payment is tied to the invoice. A deposit payment has no payment type and is flagged
        // FromDeposit, which puts it among DepositRows and lowers the deposit balance.
        await AddTransactionAsync(applicationId, invoice.ReaderId, FinanceTransactionKind.Payment, request.Amount, request.Note, userId,
            invoice.Id, request.UseDeposit ? null : request.PaymentTypeId, request.UseDeposit);
        // Settling comes after the insert, recounting PaidAmount and AdjustedAmount and choosing
        // the status.
        return await SettleAsync(invoice, userId);
    }

    public async Task<ReaderInvoiceEntity> CancelInvoiceAsync(Guid applicationId, Guid id, ReaderInvoiceCancelRequest request, Guid userId)
    {
        var invoice = await OpenInvoiceAsync(applicationId, id);
        // Only an open invoice with nothing paid can be cancelled; RefundInvoiceAsync is the path
        // for one that has payments.
        if (invoice.PaidAmount > 0) throw new ArgumentException("InvoiceHasPayments");
        invoice.Status = InvoiceStatus.Cancelled;
        // A null request or a null reason keeps the existing note.
        invoice.Note = request?.Reason ?? invoice.Note;
        return await db.UpdateAsync(invoice, userId);
    }

    public async Task<ReaderInvoiceEntity> RefundInvoiceAsync(Guid applicationId, Guid id, ReaderInvoiceRefundRequest request, Guid userId)
    {
        var invoice = await OpenInvoiceAsync(applicationId, id);
        if (invoice.PaidAmount <= 0) throw new ArgumentException("NothingToRefund");
        // The whole paid amount is refunded in one InvoiceRefund transaction. It carries the
        // invoice id and is not taken from the deposit, so DepositRows never counts it.
        await AddTransactionAsync(applicationId, invoice.ReaderId, FinanceTransactionKind.InvoiceRefund, invoice.PaidAmount,
            request?.Reason, userId, invoice.Id);
        // PaidAmount is left unchanged and the status becomes Refunded. That closes the invoice to
        // further payments, voids and adjustments, and the summary's TotalPaid skips it by status.
        invoice.Status = InvoiceStatus.Refunded;
        return await db.UpdateAsync(invoice, userId);
    }

    public async Task<ReaderInvoiceEntity> VoidTransactionAsync(Guid applicationId, Guid id, ReaderTransactionVoidRequest request, Guid userId)
    {
        // Only a payment that is not yet voided matches, so voiding the same payment twice throws
        // TransactionNotFound.
        var payment = await db.Rows<ReaderFinanceTransactionEntity>(applicationId)
                          .FirstOrDefaultAsync(x => x.Id == id && x.Kind == FinanceTransactionKind.Payment && !x.IsVoided)
                      ?? throw new ArgumentException("TransactionNotFound");
        // Every Payment transaction is created by MakePaymentAsync with an invoice id, which the
        // null-forgiving Value relies on. The invoice must still be open.
        var invoice = await OpenInvoiceAsync(applicationId, payment.InvoiceId!.Value);
        // The row is kept, with IsVoided set. SettleAsync and DepositAsync skip voided rows, so a
        // voided deposit payment frees that money again. Example: an invoice of 100 paid by 60 and
        // 40 is Paid; voiding the 40 leaves PaidAmount 60 and the status PartlyPaid.
        payment.IsVoided = true;
        payment.Note = request?.Reason ?? payment.Note;
        await db.UpdateAsync(payment, userId);
        return await SettleAsync(invoice, userId);
    }

    public async Task<ReaderInvoiceAdjustmentEntity> ProposeAdjustmentAsync(Guid applicationId, Guid id, ReaderAdjustmentCreateRequest request, Guid userId)
    {
        // The amount is checked against what is still due, but the proposal changes nothing on the
        // invoice until it is approved.
        await PayableAsync(applicationId, id, request.Amount);
        return await db.InsertAsync(applicationId, new ReaderInvoiceAdjustmentEntity { InvoiceId = id }.Fill(request), userId);
    }

    public async Task<ReaderInvoiceEntity> ApproveAdjustmentAsync(Guid applicationId, Guid id, Guid userId)
    {
        var adjustment = await db.FindOrThrowAsync<ReaderInvoiceAdjustmentEntity>(applicationId, id, "AdjustmentNotFound");
        if (adjustment.IsApproved) throw new ArgumentException("AdjustmentAlreadyApproved");
        // The amount is checked again against the current Due, since payments or other approvals
        // may have lowered it since the proposal. An adjustment that no longer fits throws
        // AmountExceedsDue and stays unapproved.
        var invoice = await PayableAsync(applicationId, adjustment.InvoiceId, adjustment.Amount);
        adjustment.IsApproved = true;
        await db.UpdateAsync(adjustment, userId);
        return await SettleAsync(invoice, userId);
    }

    /// <summary>
    /// Lists every deposit row newest first, including voided ones, unlike DepositAsync, which
    /// drops them.
    /// </summary>
    public Task<List<ReaderFinanceTransactionEntity>> ListDepositTransactionsAsync(Guid applicationId, Guid readerId) =>
        DepositRows(applicationId, readerId).OrderByDescending(x => x.Audit.CreatedAt).ToListAsync();

    /// <summary>
    /// A top-up has no upper limit, only the positive-amount check in MoveDepositAsync.
    /// </summary>
    public Task<ReaderFinanceTransactionEntity> TopUpDepositAsync(Guid applicationId, Guid readerId, ReaderDepositTopUpRequest request, Guid userId) =>
        MoveDepositAsync(applicationId, readerId, FinanceTransactionKind.DepositTopUp, request, userId, _ => decimal.MaxValue);

    /// <summary>
    /// A hold is limited to the free part of the deposit.
    /// </summary>
    public Task<ReaderFinanceTransactionEntity> HoldDepositAsync(Guid applicationId, Guid readerId, ReaderDepositHoldRequest request, Guid userId) =>
        MoveDepositAsync(applicationId, readerId, FinanceTransactionKind.DepositHold, request, userId, deposit => deposit.Free);

    /// <summary>
    /// A release is limited to what is currently held.
    /// </summary>
    public Task<ReaderFinanceTransactionEntity> ReleaseDepositAsync(Guid applicationId, Guid readerId, ReaderDepositReleaseRequest request, Guid userId) =>
        MoveDepositAsync(applicationId, readerId, FinanceTransactionKind.DepositRelease, request, userId, deposit => deposit.Held);

    /// <summary>
    /// A refund is limited to the free part, so held money cannot be refunded until it is released.
    /// </summary>
    public Task<ReaderFinanceTransactionEntity> RefundDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid userId) =>
        MoveDepositAsync(applicationId, readerId, FinanceTransactionKind.DepositRefund, request, userId, deposit => deposit.Free);

    /// <summary>Moves an amount of the deposit, no more than the limit the deposit allows.</summary>
    private async Task<ReaderFinanceTransactionEntity> MoveDepositAsync(Guid applicationId, Guid readerId, FinanceTransactionKind kind,
        ReaderDepositRequest request, Guid userId, Func<(decimal Balance, decimal Held, decimal Free), decimal> limit) =>
        request.Amount > 0 && request.Amount <= limit(await DepositAsync(applicationId, readerId))
            ? await AddTransactionAsync(applicationId, readerId, kind, request.Amount, request.Note, userId)
            : throw new ArgumentException("AmountExceedsDeposit");

    /// <summary>
    /// A reader's deposit rows are the transactions tied to no invoice (top-ups, holds, releases,
    /// refunds) plus invoice payments taken from the deposit. Invoice refunds and payments made
    /// with a payment type fall outside.
    /// </summary>
    private IQueryable<ReaderFinanceTransactionEntity> DepositRows(Guid applicationId, Guid readerId) =>
        db.Rows<ReaderFinanceTransactionEntity>(applicationId).Where(x => x.ReaderId == readerId && (x.InvoiceId == null || x.FromDeposit));

    private async Task<(decimal Balance, decimal Held, decimal Free)> DepositAsync(Guid applicationId, Guid readerId)
    {
        // Voided rows are dropped before anything is summed.
        var rows = await DepositRows(applicationId, readerId).Where(x => !x.IsVoided).ToListAsync();
        decimal Sum(FinanceTransactionKind kind) => rows.Where(x => x.Kind == kind).Sum(x => x.Amount);
        // Example: top-ups of 100, a refund of 10 and a deposit payment of 30 give a balance of
        // 60. Holds of 50 less a release of 20 give held 30, so free is 30.
        var balance = Sum(FinanceTransactionKind.DepositTopUp) - Sum(FinanceTransactionKind.DepositRefund) - Sum(FinanceTransactionKind.Payment);
        var held = Sum(FinanceTransactionKind.DepositHold) - Sum(FinanceTransactionKind.DepositRelease);
        return (balance, held, balance - held);
    }

    /// <summary>
    /// Inserts one transaction row. Without the optional arguments it is a plain deposit movement
    /// with no invoice, no payment type and FromDeposit false.
    /// </summary>
    private Task<ReaderFinanceTransactionEntity> AddTransactionAsync(Guid applicationId, Guid readerId, FinanceTransactionKind kind,
        decimal amount, string note, Guid userId, Guid? invoiceId = null, Guid? paymentTypeId = null, bool fromDeposit = false) =>
        db.InsertAsync(applicationId, new ReaderFinanceTransactionEntity
        {
            ReaderId = readerId, Kind = kind, Amount = amount, Note = note, InvoiceId = invoiceId, PaymentTypeId = paymentTypeId,
            FromDeposit = fromDeposit
        }, userId);

    /// <summary>The invoice, unless it is cancelled or refunded.</summary>
    private async Task<ReaderInvoiceEntity> OpenInvoiceAsync(Guid applicationId, Guid id)
    {
        var invoice = await GetInvoiceAsync(applicationId, id);
        // Cancelled and Refunded are the closed states; any other status passes, including Paid.
        return invoice.Status is InvoiceStatus.Cancelled or InvoiceStatus.Refunded ? throw new ArgumentException("InvoiceClosed") : invoice;
    }

    /// <summary>The open invoice, when the amount is more than nothing and no more than it still has due.</summary>
    private async Task<ReaderInvoiceEntity> PayableAsync(Guid applicationId, Guid id, decimal amount)
    {
        var invoice = await OpenInvoiceAsync(applicationId, id);
        // Example: with Due 30, an amount of 30 passes, while 0 or 30.01 throws AmountExceedsDue.
        // A Paid invoice with Due 0 rejects every amount.
        return amount > 0 && amount <= invoice.Due ? invoice : throw new ArgumentException("AmountExceedsDue");
    }

    /// <summary>Works out what is paid, adjusted and due, and the status that follows.</summary>
    private async Task<ReaderInvoiceEntity> SettleAsync(ReaderInvoiceEntity invoice, Guid userId)
    {
        // Only non-voided Payment transactions count, so InvoiceRefund rows never lower
        // PaidAmount.
        invoice.PaidAmount = invoice.Transactions.Where(x => x.Kind == FinanceTransactionKind.Payment && !x.IsVoided).Sum(x => x.Amount);
        invoice.AdjustedAmount = invoice.Adjustments.Where(x => x.IsApproved).Sum(x => x.Amount);
        // Example: Amount 100, an approved adjustment of 20 and payments of 50 leave Due 30, so
        // the status is PartlyPaid. A further 30 makes Due 0 and Paid. With no payments and Due
        // above zero the status is Open.
        invoice.Status = invoice.Due <= 0 ? InvoiceStatus.Paid : invoice.PaidAmount > 0 ? InvoiceStatus.PartlyPaid : InvoiceStatus.Open;
        return await db.UpdateAsync(invoice, userId);
    }
}
