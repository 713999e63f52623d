/*
 * Exposes book acquisition orders over HTTP as list, get, create, update and delete endpoints
 * under a versioned route. Each endpoint forwards to IBookAcquisitionOrderService through the base
 * ExecuteFunction. The service is scoped by the callback's application id, or by the user's
 * ApplicationId when that id is null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Authentication;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;

namespace GALREVAN.SLibrary.Apis.Controllers;

[ApiController]
[Route("v{api-version:apiVersion}/book-acquisition-orders")]
[Authorize]
public sealed class BookAcquisitionOrderController : ApiControllerBase
{
    /// <summary>
    /// Holds the order service that every action delegates to; the controller adds no logic of its
    /// own.
    /// </summary>
    private IBookAcquisitionOrderService _service;

    public BookAcquisitionOrderController(
        IHttpRequestHelper helper,
        ILogger<ApiControllerBase> logger,
        IBookAcquisitionOrderService service) : base(helper, logger)
    {
        _service = service;
    }

    /// <summary>
    /// Reads, creates, updates and deletes each carry their own permission string, on top of the
    /// class-wide Authorize.
    /// </summary>
    [HttpGet]
    [PermissionJWT(permission: "book-acquisition-order.read")]
    public Task<IActionResult> ListAsync([FromQuery] BookAcquisitionOrderQuery query) {
        return ExecuteFunction(async (user, applicationId) =>
        {
            return await _service.ListAsync(applicationId ?? user.ApplicationId, query);
        });
    }

    /// <summary>
    /// The guid route constraint means a non-GUID id never matches this route.
    /// </summary>
    [HttpGet("{id:guid}")]
    [PermissionJWT(permission: "book-acquisition-order.read")]
    public Task<IActionResult> GetAsync(Guid id)
    {
        return ExecuteFunction(async (user, applicationId) => 
        {
            return await _service.GetAsync(applicationId ?? user.ApplicationId, id);
        });
    }

    [HttpPost]
    [PermissionJWT(permission: "book-acquisition-order.create")]
    public Task<IActionResult> CreateAsync([FromBody] BookAcquisitionOrderRequest model)
    {
        return ExecuteFunction(async (user, applicationId) =>
        {
            return await _service.CreateAsync(applicationId ?? user.ApplicationId, model);
        });
    }

    [HttpPut("{id:guid}")]
    [PermissionJWT(permission: "book-acquisition-order.update")]
    public Task<IActionResult> UpdateAsync(Guid id, [FromBody] BookAcquisitionOrderRequest model)
    {
        return ExecuteFunction(async (user, applicationId) =>
        {
            return await _service.UpdateAsync(applicationId ?? user.ApplicationId, id, model);
        });
    }

    [HttpDelete("{id:guid}")]
    [PermissionJWT(permission: "book-acquisition-order.delete")]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        return ExecuteFunction(async (user, applicationId) => 
        {
            await _service.DeleteAsync(applicationId ?? user.ApplicationId, id);
            // The delete gives nothing back, so the callback returns true once the awaited delete
            // has finished.
            return true;
        });
    }

    /// <summary>
    /// Bulk delete can be reached two ways, as DELETE on the collection or as POST to delete-many,
    /// and both read the ids from the body.
    /// </summary>
    [HttpDelete]
    [HttpPost("delete-many")]
    [PermissionJWT(permission: "book-acquisition-order.delete")]
    public Task<IActionResult> DeleteManyAsync([FromBody] Guid[] ids)
    {
        return ExecuteFunction(async (user, applicationId) =>
        {
            // Passing the Guid array selects the service's array overload of DeleteAsync rather
            // than the single-id one.
            await _service.DeleteAsync(applicationId ?? user.ApplicationId, ids);
            return true;
        });
    }
}
