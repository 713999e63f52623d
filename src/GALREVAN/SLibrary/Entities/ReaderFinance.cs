/*
 * Defines the stored shapes of reader finance: payment types, invoices, transactions and
 * adjustments. Transactions pay or refund an invoice or move a reader's deposit, and adjustments
 * reduce an invoice. An invoice keeps running totals of paid and adjusted amounts, and its Due is
 * derived from those totals and its status. A transaction always names a reader but only
 * optionally an invoice.
 */
using GALREVAN.SLibrary.Business.ReaderFinance.Models;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

public enum InvoiceStatus
{
    Open,
    PartlyPaid,
    Paid,
    Cancelled,
    Refunded
}

public enum FinanceTransactionKind
{
    Payment,
    InvoiceRefund,
    DepositTopUp,
    DepositHold,
    DepositRelease,
    DepositRefund
}

public class ReaderPaymentTypeEntity : ReaderPaymentTypeUpsertRequest, ITenantEntity, IAuditedEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public AuditInfo Audit { get; set; } = new();
}

public class ReaderInvoiceEntity : ReaderPaymentInvoiceCreateRequest, ITenantEntity, IAuditedEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public InvoiceStatus Status { get; set; }
    /// <summary>Payments that are not voided.</summary>
    public decimal PaidAmount { get; set; }
    /// <summary>Approved adjustments.</summary>
    public decimal AdjustedAmount { get; set; }
    /// <summary>
    /// Cancelled and Refunded invoices owe 0. Otherwise Due is Amount minus AdjustedAmount minus
    /// PaidAmount: 100 − 20 − 50 gives 30. The result is not clamped, so an overpayment yields a
    /// negative Due.
    /// </summary>
    public decimal Due => Status is InvoiceStatus.Cancelled or InvoiceStatus.Refunded ? 0 : Amount - AdjustedAmount - PaidAmount;
    public List<ReaderFinanceTransactionEntity> Transactions { get; set; } = [];
    public List<ReaderInvoiceAdjustmentEntity> Adjustments { get; set; } = [];
    public AuditInfo Audit { get; set; } = new();
}

/// <summary>A payment or refund of an invoice, or a movement of a reader's deposit.</summary>
public class ReaderFinanceTransactionEntity : ITenantEntity, IAuditedEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid ReaderId { get; set; }
    /// <summary>
    /// Nullable, so a transaction need not belong to an invoice.
    /// </summary>
    public Guid? InvoiceId { get; set; }
    public FinanceTransactionKind Kind { get; set; }
    public decimal Amount { get; set; }
    public Guid? PaymentTypeId { get; set; }
    /// <summary>A payment out of the reader's deposit.</summary>
    public bool FromDeposit { get; set; }
    public bool IsVoided { get; set; }
    public string Note { get; set; }
    public AuditInfo Audit { get; set; } = new();
}

/// <summary>A proposed reduction of an invoice; it counts once approved (its last updater approved it).</summary>
public class ReaderInvoiceAdjustmentEntity : ReaderAdjustmentCreateRequest, ITenantEntity, IAuditedEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid InvoiceId { get; set; }
    public bool IsApproved { get; set; }
    public AuditInfo Audit { get; set; } = new();
}
