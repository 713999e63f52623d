/*
 * Exposes create, read, update and delete for user card groups, plus adding and removing members.
 * Each action forwards to the group service with the application id from ExecuteFunction, or the
 * request user's ApplicationId when that is null. Reads, creates, updates and member changes
 * return the service's list or detail model, while both delete routes return true once the service
 * call completes.
 */
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.UserCardGroup;
using GALREVAN.SLibrary.Business.UserCardGroup.Models;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/user-card-groups")]
[ApiController]
public sealed class UserCardGroupController(
    IHttpRequestHelper httpRequestHelper,
    ILogger<ApiControllerBase> logger,
    IUserCardGroupService service) : ApiControllerBase(httpRequestHelper, logger)
{
    [HttpGet]
    public async Task<IActionResult> ListAsync([FromQuery] UserCardGroupQueryModel query)
    {
        return await ExecuteFunction<UserCardGroupListResponseModel>(async (user, applicationId) =>
            await service.ListAsync(applicationId ?? user.ApplicationId, query));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetByIdAsync(Guid id)
    {
        return await ExecuteFunction<UserCardGroupDetailResponseModel>(async (user, applicationId) =>
            await service.GetByIdAsync(applicationId ?? user.ApplicationId, id));
    }

    [HttpPost]
    public async Task<IActionResult> CreateAsync([FromBody] UserCardGroupRequestModel model)
    {
        return await ExecuteFunction<UserCardGroupDetailResponseModel>(async (user, applicationId) =>
            await service.CreateAsync(applicationId ?? user.ApplicationId, model));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromBody] UserCardGroupRequestModel model)
    {
        return await ExecuteFunction<UserCardGroupDetailResponseModel>(async (user, applicationId) =>
            await service.UpdateAsync(applicationId ?? user.ApplicationId, id, model));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> DeleteAsync(Guid id)
    {
        // The single delete wraps the route id in a one-element collection, so both delete routes
        // go through the same service method.
        return await ExecuteFunction(async (user, applicationId) =>
        {
            await service.DeleteAsync(applicationId ?? user.ApplicationId, [id]);
            return true;
        });
    }

    /// <summary>
    /// Bulk delete takes the ids in the request body through POST rather than DELETE, and the id
    /// list is passed to the service exactly as received.
    /// </summary>
    [HttpPost("delete")]
    public async Task<IActionResult> DeleteManyAsync([FromBody] UserCardGroupDeleteRequestModel model)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            await service.DeleteAsync(applicationId ?? user.ApplicationId, model.Ids);
            return true;
        });
    }

    /// <summary>
    /// Adding and removing members share the same body model and differ only by route and by which
    /// service method is called.
    /// </summary>
    [HttpPost("{id:guid}/members")]
    public async Task<IActionResult> AddMembersAsync(
        Guid id,
        [FromBody] UserCardGroupMembersRequestModel model)
    {
        return await ExecuteFunction<UserCardGroupDetailResponseModel>(async (user, applicationId) =>
            await service.AddMembersAsync(applicationId ?? user.ApplicationId, id, model));
    }

    /// <summary>
    /// Removal is a POST on a /members/remove path rather than a DELETE, so the member list can
    /// travel in the request body.
    /// </summary>
    [HttpPost("{id:guid}/members/remove")]
    public async Task<IActionResult> RemoveMembersAsync(
        Guid id,
        [FromBody] UserCardGroupMembersRequestModel model)
    {
        return await ExecuteFunction<UserCardGroupDetailResponseModel>(async (user, applicationId) =>
            await service.RemoveMembersAsync(applicationId ?? user.ApplicationId, id, model));
    }
}
