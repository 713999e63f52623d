/*
 * Exposes the reader finance operations over HTTP: financial summaries, payment types, invoices
 * with their payments, cancellations, refunds and adjustments, transaction voids, and reader
 * deposit movements. Each action hands a lambda to the inherited ExecuteFunction, which supplies
 * the calling user and an optional application id. The lambda forwards route, query and body
 * values to the injected service. The application id falls back to the user's own when none is
 * supplied. Every POST, PUT and DELETE action also passes the user's id, while the GET actions do
 * not.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.ReaderFinance;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Apis.Controllers;

/// <summary>
/// Relative action routes are appended to this versioned prefix, so for example payment-types is
/// served at v{version}/reader-finance/payment-types.
/// </summary>
[Route("v{api-version:apiVersion}/reader-finance")]
[ApiController]
public sealed class ReaderFinanceController : ApiControllerBase
{
    /// <summary>
    /// The only state the controller holds; all finance logic and data access sit behind this
    /// service.
    /// </summary>
    private readonly IReaderFinanceService _service;

    /// <summary>
    /// The request helper and logger are used only by the base class, which ExecuteFunction belongs
    /// to.
    /// </summary>
    public ReaderFinanceController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        IReaderFinanceService service) : base(httpRequestHelper, logger)
    {
        _service = service;
    }

    /// <summary>
    /// The first template starts with a slash, so ASP.NET Core does not combine it with the
    /// controller prefix. The same summary is therefore reachable at
    /// v{version}/readers/{id}/financial-summary and under reader-finance. The guid constraint
    /// means a non-guid segment matches neither route.
    /// </summary>
    [HttpGet("/v{api-version:apiVersion}/readers/{readerId:guid}/financial-summary")]
    [HttpGet("readers/{readerId:guid}/financial-summary")]
    public async Task<IActionResult> GetFinancialSummaryAsync(Guid readerId)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.GetFinancialSummaryAsync(applicationId ?? user.ApplicationId, readerId));

    /// <summary>
    /// When the query string omits includeInactive, the default of false is passed to the service.
    /// </summary>
    [HttpGet("payment-types")]
    public async Task<IActionResult> GetPaymentTypesAsync([FromQuery] bool includeInactive = false)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.GetPaymentTypesAsync(applicationId ?? user.ApplicationId, includeInactive));

    /// <summary>
    /// Create and update share ReaderPaymentTypeUpsertRequest. Create has no id, while update takes
    /// the target id from the route rather than the body.
    /// </summary>
    [HttpPost("payment-types")]
    public async Task<IActionResult> CreatePaymentTypeAsync([FromBody] ReaderPaymentTypeUpsertRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.CreatePaymentTypeAsync(applicationId ?? user.ApplicationId, request, user.UserId));

    [HttpPut("payment-types/{id:guid}")]
    public async Task<IActionResult> UpdatePaymentTypeAsync(Guid id, [FromBody] ReaderPaymentTypeUpsertRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.UpdatePaymentTypeAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    [HttpDelete("payment-types/{id:guid}")]
    public async Task<IActionResult> DeletePaymentTypeAsync(Guid id)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.DeletePaymentTypeAsync(applicationId ?? user.ApplicationId, id, user.UserId));

    /// <summary>
    /// Both inputs come from the query string rather than the route, so the URL carries no resource
    /// id.
    /// </summary>
    [HttpGet("lookup-loan-loss")]
    public async Task<IActionResult> LookupLoanLossAsync([FromQuery] string copyCode, [FromQuery] Guid readerId)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.LookupLoanLossAsync(applicationId ?? user.ApplicationId, copyCode, readerId));

    /// <summary>
    /// The filter object is model-bound from query-string keys that match its properties.
    /// </summary>
    [HttpGet("invoices")]
    public async Task<IActionResult> ListInvoicesAsync([FromQuery] ReaderPaymentInvoiceQuery query)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.ListInvoicesAsync(applicationId ?? user.ApplicationId, query));

    [HttpGet("invoices/{id:guid}")]
    public async Task<IActionResult> GetInvoiceAsync(Guid id)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.GetInvoiceAsync(applicationId ?? user.ApplicationId, id));

    [HttpPost("invoices")]
    public async Task<IActionResult> CreateInvoiceAsync([FromBody] ReaderPaymentInvoiceCreateRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.CreateInvoiceAsync(applicationId ?? user.ApplicationId, request, user.UserId));

    /// <summary>
    /// The invoice id comes from the route and the payment details from the body, so the body does
    /// not pick the invoice.
    /// </summary>
    [HttpPost("invoices/{id:guid}/payments")]
    public async Task<IActionResult> MakePaymentAsync(Guid id, [FromBody] ReaderInvoicePaymentRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.MakePaymentAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    /// <summary>
    /// Cancel and refund are separate POST sub-resources of an invoice, each with its own request
    /// type.
    /// </summary>
    [HttpPost("invoices/{id:guid}/cancel")]
    public async Task<IActionResult> CancelInvoiceAsync(Guid id, [FromBody] ReaderInvoiceCancelRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.CancelInvoiceAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    [HttpPost("invoices/{id:guid}/refund")]
    public async Task<IActionResult> RefundInvoiceAsync(Guid id, [FromBody] ReaderInvoiceRefundRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.RefundInvoiceAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    /// <summary>
    /// The id here identifies a transaction, not an invoice, so a single transaction can be voided
    /// without addressing its invoice.
    /// </summary>
    [HttpPost("transactions/{id:guid}/void")]
    public async Task<IActionResult> VoidTransactionAsync(Guid id, [FromBody] ReaderTransactionVoidRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.VoidTransactionAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    /// <summary>
    /// Proposing an adjustment is keyed by invoice id, but approving it uses the adjustment's own
    /// id.
    /// </summary>
    [HttpPost("invoices/{id:guid}/adjustments")]
    public async Task<IActionResult> ProposeAdjustmentAsync(Guid id, [FromBody] ReaderAdjustmentCreateRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.ProposeAdjustmentAsync(applicationId ?? user.ApplicationId, id, request, user.UserId));

    /// <summary>
    /// No body is bound here; the approver is identified only by the calling user's id.
    /// </summary>
    [HttpPut("adjustments/{id:guid}/approve")]
    public async Task<IActionResult> ApproveAdjustmentAsync(Guid id)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.ApproveAdjustmentAsync(applicationId ?? user.ApplicationId, id, user.UserId));

    /// <summary>
    /// In all deposit routes the guid is the reader's id, not a deposit or transaction id.
    /// </summary>
    [HttpGet("deposits/{readerId:guid}/transactions")]
    public async Task<IActionResult> ListDepositTransactionsAsync(Guid readerId)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.ListDepositTransactionsAsync(applicationId ?? user.ApplicationId, readerId));

    /// <summary>
    /// Top-up, hold, release and refund differ only in route segment, request type and service
    /// method; the reader comes from the route in each case.
    /// </summary>
    [HttpPost("deposits/{readerId:guid}/top-up")]
    public async Task<IActionResult> TopUpDepositAsync(Guid readerId, [FromBody] ReaderDepositTopUpRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.TopUpDepositAsync(applicationId ?? user.ApplicationId, readerId, request, user.UserId));

    [HttpPost("deposits/{readerId:guid}/hold")]
    public async Task<IActionResult> HoldDepositAsync(Guid readerId, [FromBody] ReaderDepositHoldRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.HoldDepositAsync(applicationId ?? user.ApplicationId, readerId, request, user.UserId));

    [HttpPost("deposits/{readerId:guid}/release")]
    public async Task<IActionResult> ReleaseDepositAsync(Guid readerId, [FromBody] ReaderDepositReleaseRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.ReleaseDepositAsync(applicationId ?? user.ApplicationId, readerId, request, user.UserId));

    /// <summary>
    /// Deposit refunds are separate from invoice refunds, which are addressed by invoice id under
    /// invoices.
    /// </summary>
    [HttpPost("deposits/{readerId:guid}/refund")]
    public async Task<IActionResult> RefundDepositAsync(Guid readerId, [FromBody] ReaderDepositRefundRequest request)
        => await ExecuteFunction(async (user, applicationId) =>
            await _service.RefundDepositAsync(applicationId ?? user.ApplicationId, readerId, request, user.UserId));
}
