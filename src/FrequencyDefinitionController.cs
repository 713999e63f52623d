/*
 * Exposes versioned HTTP endpoints to list, filter, read, create, update and delete frequency
 * definitions by forwarding each request to IFrequencyDefinitionService. Every action runs its
 * service call inside ExecuteFunction from the base class, whose callback supplies the caller and
 * an optional application id. When that id is null the caller's own ApplicationId is used instead,
 * so each service call is scoped to a single application.
 */
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Apis.Controllers;

/// <summary>
/// The API version is a URL segment, so a request such as GET v1/frequency-definitions reaches
/// GetAllAsync.
/// </summary>
[Route("v{api-version:apiVersion}/frequency-definitions")]
[ApiController]
public sealed class FrequencyDefinitionController : ApiControllerBase
{
    private readonly IFrequencyDefinitionService _service;

    public FrequencyDefinitionController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        IFrequencyDefinitionService service) : base(httpRequestHelper, logger)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> GetAllAsync(CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (user, applicationId) =>
            await _service.GetAllAsync(applicationId ?? user.ApplicationId, cancellationToken));
    }

    /// <summary>
    /// Filtering is a POST so the query model can travel in the body; the "filter" sub-route keeps
    /// it apart from the plain POST that creates.
    /// </summary>
    [HttpPost("filter")]
    public async Task<IActionResult> FilterAsync([FromBody] FrequencyDefinitionQueryModel queryModel, CancellationToken cancellationToken)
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
    public async Task<IActionResult> CreateAsync([FromBody] FrequencyDefinitionModel model, CancellationToken cancellationToken)
    {
        // Create, update and delete pass the caller object to the service as well as the resolved
        // application id; the read actions pass only the id.
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.CreateAsync(applicationId ?? actor.ApplicationId, model, actor, cancellationToken));
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromBody] FrequencyDefinitionModel model, CancellationToken cancellationToken)
    {
        return await ExecuteFunction(async (actor, applicationId) =>
            await _service.UpdateAsync(applicationId ?? actor.ApplicationId, id, model, actor, cancellationToken));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // The delete's result is not used; the callback returns true so ExecuteFunction has a
        // value to hand back once the delete completes.
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            await _service.DeleteAsync(applicationId ?? actor.ApplicationId, id, actor, cancellationToken);
            return true;
        });
    }
}
