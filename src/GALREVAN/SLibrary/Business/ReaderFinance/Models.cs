/*
 * Request and result shapes for reader finance: payment types, invoice queries and creation,
 * payments against invoices, reason-carrying actions, adjustments, deposit movements, a per-reader
 * money summary, and the loan facts behind a loss invoice. The classes hold data only and carry no
 * behaviour. Several inherit from a shared base, so each action gets its own type while the fields
 * stay the same. The query type inherits paging from PaginationRequest.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance.Models;

public class ReaderPaymentTypeUpsertRequest
{
    public string Name { get; set; }
    public string Code { get; set; }
    /// <summary>
    /// Defaults to true, so a payment type built without setting this flag comes out active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class ReaderPaymentInvoiceQuery : PaginationRequest
{
    public Guid? ReaderId { get; set; }
    /// <summary>
    /// Both filters are nullable, so either can be left unset in a query.
    /// </summary>
    public InvoiceStatus? Status { get; set; }
}

public class ReaderPaymentInvoiceCreateRequest
{
    public Guid ReaderId { get; set; }
    /// <summary>Such as "fine", "loss" or "fee".</summary>
    public string Kind { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; }
    /// <summary>The loan (order line item) and copy the invoice is for, when there is one.</summary>
    public Guid? LineItemId { get; set; }
    public Guid? VariantId { get; set; }
}

public class ReaderInvoicePaymentRequest
{
    public decimal Amount { get; set; }
    /// <summary>
    /// Nullable, because a payment can instead set UseDeposit and carry no payment type.
    /// </summary>
    public Guid? PaymentTypeId { get; set; }
    /// <summary>Pay out of the reader's free deposit instead of through a payment type.</summary>
    public bool UseDeposit { get; set; }
    public string Note { get; set; }
}

public class ReaderReasonRequest
{
    public string Reason { get; set; }
}

/// <summary>
/// The cancel, refund and void requests add nothing to ReaderReasonRequest; each carries only the
/// Reason.
/// </summary>
public class ReaderInvoiceCancelRequest : ReaderReasonRequest;

public class ReaderInvoiceRefundRequest : ReaderReasonRequest;

public class ReaderTransactionVoidRequest : ReaderReasonRequest;

public class ReaderAdjustmentCreateRequest
{
    public decimal Amount { get; set; }
    public string Reason { get; set; }
}

public class ReaderDepositRequest
{
    public decimal Amount { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// The top-up, hold, release and refund requests all share the Amount and Note of
/// ReaderDepositRequest.
/// </summary>
public class ReaderDepositTopUpRequest : ReaderDepositRequest;

public class ReaderDepositHoldRequest : ReaderDepositRequest;

public class ReaderDepositReleaseRequest : ReaderDepositRequest;

public class ReaderDepositRefundRequest : ReaderDepositRequest;

public class ReaderFinancialSummaryModel
{
    public decimal TotalInvoiced { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal TotalDue { get; set; }
    public decimal DepositBalance { get; set; }
    public decimal DepositHeld { get; set; }
    public decimal DepositFree { get; set; }
}

/// <summary>The facts a loss invoice is made from: the reader's open loan of a copy.</summary>
public class ReaderLoanLossModel
{
    public Guid LineItemId { get; set; }
    public Guid VariantId { get; set; }
    public string VariantCode { get; set; }
    public string Title { get; set; }
    public decimal Price { get; set; }
    public DateTime BorrowedAt { get; set; }
    public DateTime DueAt { get; set; }
}
