/*
 * Exposes versioned POST endpoints for the inter-library transfer service: find eligible variants,
 * dispatch a transfer, receive it through either of two request shapes, list transfer and return
 * orders, and receive a return order. Each action takes the body and the caller from
 * ExecuteFunction and passes them to IInterLibraryTransferService. The application id comes from
 * ExecuteFunction when it is present, otherwise from the caller's ApplicationId. None of these
 * actions takes a cancellation token, so the service calls get none.
 */
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.InterLibraryTransfer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/inter-library-transfer")]
[ApiController]
public class InterLibraryTransferController : ApiControllerBase
{
    private readonly IInterLibraryTransferService _transferService;

    public InterLibraryTransferController(IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger, 
        IInterLibraryTransferService transferService) : base(httpRequestHelper, logger)
    {
        _transferService = transferService;
    }

    /// <summary>
    /// Every action here, the reads included, is a POST so that query models can be sent as JSON
    /// bodies.
    /// </summary>
    [HttpPost("eligible-variants")]
    public async Task<IActionResult> GetEligibleVariantsAsync([FromBody] EligibleVariantQueryModel query)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            // A null body is replaced with an empty query model so the service always receives an
            // object; the orders and return-orders lists do the same.
            return await _transferService.GetEligibleVariantsAsync(appId, query ?? new EligibleVariantQueryModel(), user);
        });
    }

    [HttpPost("dispatch")]
    public async Task<IActionResult> DispatchTransferAsync([FromBody] DispatchTransferRequestModel request)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            // The request is passed as bound, with no substitution when it is null, unlike the
            // query endpoints.
            return await _transferService.DispatchTransferAsync(appId, request, user);
        });
    }

    [HttpPost("receive")]
    public async Task<IActionResult> ReceiveTransferAsync([FromBody] ReceiveTransferRequestModel request)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            return await _transferService.ReceiveTransferAsync(appId, request, user);
        });
    }

    /// <summary>
    /// This sits beside "receive" as a separate route taking ReceiveTransferV2RequestModel and
    /// calling a different service method, so changing one receive path leaves the other untouched.
    /// </summary>
    [HttpPost("receive-v2")]
    public async Task<IActionResult> ReceiveTransferV2Async([FromBody] ReceiveTransferV2RequestModel request)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            return await _transferService.ReceiveTransferV2Async(appId, request, user);
        });
    }

    [HttpPost("orders")]
    public async Task<IActionResult> GetTransferOrdersAsync([FromBody] TransferOrderQueryModel query)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            return await _transferService.GetTransferOrdersAsync(appId, query ?? new TransferOrderQueryModel(), user);
        });
    }

    [HttpPost("return-orders")]
    public async Task<IActionResult> GetReturnOrdersAsync([FromBody] ReturnOrderQueryModel query)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            return await _transferService.GetReturnOrdersAsync(appId, query ?? new ReturnOrderQueryModel(), user);
        });
    }

    /// <summary>
    /// Nested under return-orders; as with dispatch and receive, a null request body is passed on
    /// unchanged.
    /// </summary>
    [HttpPost("return-orders/receive")]
    public async Task<IActionResult> ReceiveReturnOrderAsync([FromBody] ReceiveReturnOrderRequestModel request)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            var appId = applicationId ?? user.ApplicationId;
            return await _transferService.ReceiveReturnOrderAsync(appId, request, user);
        });
    }
}
