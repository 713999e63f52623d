using GALREVAN.BaseService.Entities.Interfaces;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Business.ProcessLineItem;
using GALREVAN.SLibrary.Business.StatusChangeSchedule;
using Microsoft.AspNetCore.Mvc;

namespace GALREVAN.SLibrary.Apis.Controllers;

/// <summary>
/// Library order: xử lý mượn / trả / gia hạn và tra cứu line item của đơn thư viện.
/// </summary>
[Route("v{api-version:apiVersion}/library-order")]
[ApiController]
public class LibraryOrderController : ApiControllerBase
{
    #region Fields

    private readonly IStatusChangeLineItemsService _statusChangeLineItemsService;
    private readonly IProcessLineItemsService _processLineItemService;
    private readonly IOrderLineItemRepository _orderLineItemRepository;
    private readonly ILibraryOrderStatusService _libraryOrderStatusService;

    #endregion

    #region Constructor

    public LibraryOrderController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        ILibraryOrderStatusService libraryOrderStatusService,
        IStatusChangeLineItemsService statusChangeLineItemsService,
        IOrderLineItemRepository orderLineItemRepository,
        IProcessLineItemsService processLineItemService) : base(httpRequestHelper, logger)
    {
        _statusChangeLineItemsService = statusChangeLineItemsService;
        _orderLineItemRepository = orderLineItemRepository;
        _processLineItemService = processLineItemService;
        _libraryOrderStatusService = libraryOrderStatusService;
    }

    #endregion

    #region Endpoints — Mượn / trả

    /// <summary>
    /// Xử lý line item theo <c>Command</c>.
    /// <para>
    /// <c>Command = "return"</c> — trả bản.<br/>
    /// <c>Command = "borrow-extend"</c> — gia hạn bản đang mượn.<br/>
    /// Các lệnh khác — xử lý chung qua dịch vụ xử lý line item.
    /// </para>
    /// </summary>
    [HttpPost("process/lineitems")]
    [HttpPost("process/line-items")]
    [ProducesResponseType(typeof(IEnumerable<ILineItem>), 200)]
    public async Task<IActionResult> ProcessLineItems(
        [FromBody] CommandLineItemModel requestModel,
        [FromServices] LibraryReturnService returnService,
        [FromServices] LibraryRenewalService renewalService)
    {
        // Every branch resolves the application the same way: the id passed to ExecuteFunction
        // wins, and the caller's own ApplicationId is used only when it is null.
        return await ExecuteFunction<object>(async (user, appId) =>
        {
            var applicationId = appId ?? user.ApplicationId;

            // Trả
            if (requestModel?.Command == "return")
                return await returnService.ReturnAsync(requestModel, applicationId, user);

            // Gia hạn
            if (requestModel?.Command == "borrow-extend")
                return await renewalService.RenewAsync(requestModel, applicationId, user);

            // This covers any command other than "return" and "borrow-extend", including null or
            // empty ones. Whether such a command is rejected is left to the line item service.
            return await _processLineItemService.ProcessLineItems(requestModel, applicationId, user);
        });
    }

    /// <summary>
    /// Lấy thông tin gia hạn của line item theo chính sách lưu thông.
    /// </summary>
    [HttpGet("renewal-info")]
    public async Task<IActionResult> RenewalInfo(
        [FromServices] LibraryRenewalService renewalService,
        [FromQuery] Guid lineItemId,
        [FromQuery] Guid circulationPolicyId)
    {
        // Neither lineItemId nor circulationPolicyId is checked here. A missing query value binds
        // to Guid.Empty and is passed on unchanged.
        return await ExecuteFunction(async (user, appId) =>
            await renewalService.GetInfoAsync(appId ?? user.ApplicationId, lineItemId, circulationPolicyId));
    }

    /// <summary>
    /// Lịch sử trả của khách (phân trang).
    /// </summary>
    [HttpGet("return-history")]
    public async Task<IActionResult> ReturnHistory(
        [FromServices] LibraryReturnService returnService,
        [FromQuery] string customerId, [FromQuery] int page = 1, [FromQuery] int pageSize = 20)
    {
        // Paging defaults to page 1 with 20 rows. No bounds are applied here, so zero, negative or
        // very large values reach the service as sent.
        return await ExecuteFunction(async (user, appId) =>
            await returnService.GetHistoryAsync(appId ?? user.ApplicationId, customerId, page, pageSize));
    }

    /// <summary>
    /// Lịch sử luân chuyển của 1 bản theo barcode (phân trang).
    /// </summary>
    [HttpGet("variant-circulation-history")]
    public async Task<IActionResult> VariantCirculationHistory(
        [FromServices] LibraryReturnService returnService,
        [FromQuery] string barcode, [FromQuery] int page = 1, [FromQuery] int pageSize = 20)
    {
        // The barcode is passed as received, including null when the query value is absent. Paging
        // follows the same unchecked defaults as return-history.
        return await ExecuteFunction(async (user, appId) =>
            await returnService.GetVariantCirculationHistoryAsync(appId ?? user.ApplicationId, barcode, page, pageSize));
    }

    #endregion

    #region Endpoints — Tra cứu nhanh

    /// <summary>
    /// Kiểm tra trạng thái đơn thư viện theo danh sách line item.
    /// Trả về danh sách Id.
    /// </summary>
    [HttpPost("status")]
    [ProducesResponseType(200)]
    public virtual async Task<IActionResult> OrderStatus([FromBody] List<string> lineItemIds)
    {
        // The list is forwarded without deduplication or a size limit, and a null body reaches the
        // service as null.
        return await ExecuteFunction(async (user, appId) =>
            await _libraryOrderStatusService.LibraryOrderCheckStatus(appId ?? user.ApplicationId, lineItemIds));
    }

    /// <summary>
    /// Lọc line item của đơn thư viện.
    /// </summary>
    [HttpPost("lineitems")]
    [HttpPost("line-items")]
    [ProducesResponseType(typeof(Framework.ApiUtils.Responses.ResponsePagination<ILineItem>), 200)]
    public virtual async Task<IActionResult> ListAllFilter([FromBody] OrderLineItemQueryModel queryModel)
    {
        return await ExecuteFunction(async (user, appId) =>
        {
            var applicationId = appId ?? user.ApplicationId;
            // Whatever paging the client sent is overwritten, so this endpoint only ever returns
            // the first page of 20 items. Setting these fields throws if the body is null.
            queryModel.CurrentPage = 1;
            queryModel.PageSize = 20;
            return await _orderLineItemRepository.ListAllAsync(applicationId, queryModel);
        });
    }

    #endregion

    #region Endpoints — Đổi trạng thái hàng loạt

    /// <summary>
    /// Cập nhật trạng thái các line item theo thời điểm hiện tại.
    /// </summary>
    [HttpPatch("lineitems")]
    [ProducesResponseType(typeof(List<ILineItem>), 200)]
    public async Task<IActionResult> PatchUpdateStatusLineItem()
    {
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            // The cut-off is the server's local clock; the service compares it in UTC, as due
            // dates are kept.
            var today = DateTime.Now;
            // The last argument is always false from this endpoint. Any status change is
            // attributed to the calling user's UserId.
            return await _statusChangeLineItemsService.PatchUpdateStatusLineItemAsync(applicationId ?? actor.ApplicationId, today, actor.UserId, false);
        });
    }

    #endregion
}
