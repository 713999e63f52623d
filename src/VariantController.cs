/*
 * Exposes variant operations as versioned HTTP endpoints, and each action hands a lambda to the
 * base class's ExecuteFunction, which supplies the calling user and an optional application id.
 * Every action scopes its service call to that application id, or to the caller's own
 * ApplicationId when none is given. Single-variant reads and writes go to IVariantService, while
 * batch creation and lookup go to IVariantBatchService.
 */
namespace GALREVAN.SLibrary.Apis.Controllers;

using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Business.Node.Variant;

/// <summary>
/// The apiVersion constraint binds the version segment, so a request to v1/variants/filter reaches
/// FilterAsync.
/// </summary>
[Route("v{api-version:apiVersion}/variants")]
[ApiController]
public class VariantController : ApiControllerBase
{
    private readonly IVariantService _variantService;
    private readonly IVariantBatchService _batchService;
    /// <summary>
    /// The same logger is also passed to the base constructor, and this field keeps a typed copy
    /// for the controller.
    /// </summary>
    private readonly ILogger<VariantController> _logger;

    public VariantController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<VariantController> logger,
        IVariantService variantService,
        IVariantBatchService batchService)
        : base(httpRequestHelper, logger)
    {
        _variantService = variantService;
        _batchService = batchService;
        _logger = logger;
    }

    [HttpPost("filter")]
    public async Task<IActionResult> FilterAsync([FromBody] VariantQueryModel model)
    {
        // The null-coalescing fallback means a null appId scopes the query to the user's own
        // ApplicationId.
        return await ExecuteFunction(async (user, appId) => 
            await _variantService.FilterAsync(appId ?? user.ApplicationId, model));
    }

    /// <summary>
    /// The guid constraint keeps non-GUID segments from matching this action.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetByIdAsync(Guid id)
    {
        return await ExecuteFunction(async (user, appId) => 
            await _variantService.GetByIdAsync(appId ?? user.ApplicationId, id));
    }

    [HttpGet("code")]
    public async Task<IActionResult> FindByCodeAsync([FromQuery] string code)
    {
        return await ExecuteFunction(async (user, appId) => 
            await _variantService.FindByCodeAsync(appId ?? user.ApplicationId, code));
    }

    [HttpPost]
    public async Task<IActionResult> CreateAsync([FromBody] VariantRequestModel model)
    {
        // Write actions also pass the actor to the service, which the read actions don't do.
        return await ExecuteFunction(async (actor, appId) => 
            await _variantService.CreateAsync(appId ?? actor.ApplicationId, model, actor));
    }

    [HttpPost("serial-issues")]
    public async Task<IActionResult> CreateForSerialIssuesAsync([FromBody] VariantRequestModel model)
    {
        return await ExecuteFunction(async (actor, appId) => 
            await _variantService.CreateForSerialIssuesAsync(appId ?? actor.ApplicationId, model, actor));
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteAsync([FromBody] Guid[] ids)
    {
        // The ids come from the body of the DELETE request and are forwarded unchanged, so an
        // empty array reaches the service as empty.
        return await ExecuteFunction(async (actor, appId) => 
            await _variantService.DeleteAsync(appId ?? actor.ApplicationId, ids, actor));
    }

    [HttpPost("batch")]
    public async Task<IActionResult> CreateBatchAsync([FromBody] VariantBatchRequestModel model)
    {
        return await ExecuteFunction(async (actor, appId) =>
            await _batchService.StartBatchAsync(appId ?? actor.ApplicationId, model, actor));
    }

    [HttpGet("batch/{batchId:guid}")]
    public async Task<IActionResult> GetBatchAsync(Guid batchId)
    {
        // A batch is read back by its batchId, and the actor is passed as well.
        return await ExecuteFunction(async (actor, appId) =>
            await _batchService.GetBatchAsync(appId ?? actor.ApplicationId, batchId, actor));
    }
}
