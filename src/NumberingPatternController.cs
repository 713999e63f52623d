/*
 * Exposes numbering patterns over HTTP for listing, filtering, reading, creating, updating and
 * deleting, and hands each request to INumberingPatternService. Each action runs its work inside
 * ExecuteFunction, whose lambda receives the caller and an optional application id. When that id
 * is null, the caller's own ApplicationId is used instead, so every service call is scoped to one
 * application. The request's cancellation token is passed through to the service.
 */
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using Microsoft.AspNetCore.Mvc;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/numbering-patterns")]
[ApiController]
public sealed class NumberingPatternController : ApiControllerBase
{
    private readonly INumberingPatternService _service;

    public NumberingPatternController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        INumberingPatternService service) : base(httpRequestHelper, logger)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> GetAllAsync(CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetAllAsync(applicationId ?? user.ApplicationId, cancellationToken));
    }

    [HttpPost("filter")]
    public async Task<IActionResult> FilterAsync([FromBody] NumberingPatternQueryModel queryModel, CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.FilterAsync(applicationId ?? user.ApplicationId, queryModel, cancellationToken));
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetByIdAsync(applicationId ?? user.ApplicationId, id, cancellationToken));
    }

    [HttpPost]
    public async Task<IActionResult> CreateAsync(
        [FromBody] NumberingPatternModel model,
        CancellationToken cancellationToken)
    {
        // The whole actor is passed on, not just an id, so the service can see who made the
        // change.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.CreateAsync(applicationId ?? actor.ApplicationId, model, actor, cancellationToken));
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateAsync(
        Guid id,
        [FromBody] NumberingPatternModel model,
        CancellationToken cancellationToken)
    {
        // The route id and the body model are passed separately. This call does not check that
        // they agree.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.UpdateAsync(applicationId ?? actor.ApplicationId, id, model, actor, cancellationToken));
    }

    /// <summary>
    /// The Guid constraint means a non-Guid id does not match this route at all. GET and PUT bind
    /// {id} with no constraint.
    /// </summary>
    [HttpDelete("{id:Guid}")]
    public async Task<IActionResult> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            await _service.DeleteAsync(applicationId ?? actor.ApplicationId, id, actor, cancellationToken);
            // The service call gives back no value, so true is returned as the payload once the
            // delete finishes without throwing.
            return true;
        });
    }
}
