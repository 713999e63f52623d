/*
 * Serves book collections over HTTP: listing all or a filtered page, reading one by id, and
 * creating, updating or deleting one, each through IBookCollectionsService inside ExecuteFunction.
 * Reads pass only the application scope, while create, update and delete also pass the acting user
 * to the service. The scope is the delegate's application id when one is given, otherwise the
 * caller's own ApplicationId.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/collections")]
[ApiController]
public sealed class CollectionController : ApiControllerBase
{
    private readonly IBookCollectionsService _service;
    private readonly BookCollectionRecordFilterService _recordFilterService;

    public CollectionController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        IBookCollectionsService service,
        BookCollectionRecordFilterService recordFilterService
    )
        : base(httpRequestHelper, logger)
    {
        _service = service;
        _recordFilterService = recordFilterService;
    }

    /// <summary>
    /// Get all collections
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAllAsync()
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetAllAsync(applicationId ?? user.ApplicationId)
        );
    }

    /// <summary>
    /// Get collections with pagination
    /// </summary>
    [HttpPost("filter")]
    public async Task<IActionResult> FilterAsync(
        [FromBody] CollectionQueryModel queryModel
    )
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.FilterAsync(applicationId ?? user.ApplicationId, queryModel)
        );
    }

    /// <summary>
    /// Get collection detail by id
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetByIdAsync(Guid id)
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetByIdAsync(applicationId ?? user.ApplicationId, id)
        );
    }

    /// <summary>
    /// Create a new collection
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateAsync(
        [FromBody] CollectionCreateRequestModel request
    )
    {
        // The delegate's first argument is the acting user. It serves both as the scope fallback
        // and as an argument forwarded to the service with the request.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.CreateAsync(applicationId ?? actor.ApplicationId, request, actor)
        );
    }

    /// <summary>
    /// Update an existing collection
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateAsync(
        Guid id,
        [FromBody] CollectionUpdateRequestModel request
    )
    {
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.UpdateAsync(applicationId ?? actor.ApplicationId, id, request, actor)
        );
    }

    /// <summary>
    /// Delete a collection by id
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> DeleteAsync(Guid id)
    {
        // Deletion yields no value here, so the delegate returns true as the result
        // ExecuteFunction sends back.
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            await _service.DeleteAsync(applicationId ?? actor.ApplicationId, id, actor);
            return true;
        });
    }
}
