/*
 * Manages which nodes belong to a collection: reading the mapped nodes page by page, and adding or
 * removing a batch of node ids, all through IBookCollectionsMapNodesService inside
 * ExecuteFunction. Every action takes the collection id from the route. Add and remove read node
 * ids from a shared request model whose validation rejects an empty list before the action runs,
 * and they also pass the acting user to the service.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/collection-node-mappings")]
[ApiController]
public sealed class CollectionsMapNodesController : ApiControllerBase
{
    private readonly IBookCollectionsMapNodesService _service;

    public CollectionsMapNodesController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        IBookCollectionsMapNodesService service
    )
        : base(httpRequestHelper, logger)
    {
        _service = service;
    }

    /// <summary>
    /// Get nodes mapped to a specific collection
    /// </summary>
    /// <param name="collectionId">Target collection identifier</param>
    /// <param name="queryModel">Pagination parameters</param>
    [HttpGet("{collectionId:guid}/nodes")]
    public async Task<IActionResult> GetNodesByCollectionAsync(
        Guid collectionId,
        [FromQuery] CollectionsMapNodesQueryModel queryModel
    )
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetNodesByCollectionAsync(applicationId ?? user.ApplicationId, collectionId, queryModel)
        );
    }

    /// <summary>
    /// Add nodes to a collection
    /// </summary>
    /// <param name="collectionId">Target collection identifier</param>
    /// <param name="request">Request payload containing node identifiers</param>
    [HttpPost("{collectionId:guid}/nodes")]
    public async Task<IActionResult> AddNodesToCollectionAsync(
        Guid collectionId,
        [FromBody] CollectionNodeIdsRequestModel request
    )
    {
        // Only the NodeIds list is forwarded, and by this point [ApiController] validation has
        // already ensured it holds at least one id.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.AddNodesToCollectionAsync(
                applicationId ?? actor.ApplicationId,
                collectionId,
                request.NodeIds,
                actor
            )
        );
    }

    /// <summary>
    /// Remove nodes from a collection
    /// </summary>
    /// <param name="collectionId">Target collection identifier</param>
    /// <param name="request">Request payload containing node identifiers</param>
    [HttpDelete("{collectionId:guid}/nodes")]
    public async Task<IActionResult> RemoveNodesFromCollectionAsync(
        Guid collectionId,
        [FromBody] CollectionNodeIdsRequestModel request
    )
    {
        // This DELETE reads its node ids from a JSON body, so clients must send a body even though
        // the verb is DELETE.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.RemoveNodesFromCollectionAsync(
                applicationId ?? actor.ApplicationId,
                collectionId,
                request.NodeIds,
                actor
            )
        );
    }

}

/// <summary>
/// Collection node identifiers request model
/// </summary>
public sealed class CollectionNodeIdsRequestModel
{
    /// <summary>
    /// Because of the empty-list initializer, a body that omits NodeIds still passes Required, but
    /// MinLength(1) then fails it. For example, {} and {"nodeIds": []} both get a 400 response,
    /// while a list with one GUID is accepted.
    /// </summary>
    [Required]
    [MinLength(1)]
    public List<Guid> NodeIds { get; set; } = new();
}
