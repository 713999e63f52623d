/*
 * Exposes circulation policy CRUD over HTTP by handing each request to ICirculationPolicyService
 * through ExecuteFunction from the base controller. Every action resolves the application scope
 * the same way. It uses the application id passed into the delegate when there is one, and falls
 * back to the calling user's own ApplicationId otherwise.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.CirculationPolicy;
using GALREVAN.SLibrary.Business.CirculationPolicy.Models;

namespace GALREVAN.SLibrary.Apis.Controllers;

/// <summary>
/// The version is part of the path, so requests look like v1/circulation-policies. The guid
/// constraint on the id routes below means a non-GUID id segment does not match those actions.
/// </summary>
[Route("v{api-version:apiVersion}/circulation-policies")]
[ApiController]
public sealed class CirculationPolicyController : ApiControllerBase
{
    private readonly ICirculationPolicyService _service;

    public CirculationPolicyController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        ICirculationPolicyService service
    )
        : base(httpRequestHelper, logger)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<IActionResult> ListAsync([FromQuery] CirculationPolicyQueryModel query)
    {
        // ExecuteFunction supplies the user and the optional application id to the delegate and
        // turns the delegate's result into the action response.
        return await ExecuteFunction(
            async (user, applicationId) =>
                await _service.ListAsync(applicationId ?? user.ApplicationId, query)
        );
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetByIdAsync(Guid id)
    {
        return await ExecuteFunction(
            async (user, applicationId) =>
                await _service.GetByIdAsync(applicationId ?? user.ApplicationId, id)
        );
    }

    [HttpPost]
    public async Task<IActionResult> CreateAsync([FromBody] CirculationPolicyRequestModel model)
    {
        return await ExecuteFunction(
            async (user, applicationId) =>
                await _service.CreateAsync(applicationId ?? user.ApplicationId, model)
        );
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateAsync(
        Guid id,
        [FromBody] CirculationPolicyRequestModel model
    )
    {
        return await ExecuteFunction(
            async (user, applicationId) =>
                await _service.UpdateAsync(applicationId ?? user.ApplicationId, id, model)
        );
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> DeleteAsync(Guid id)
    {
        // The delete call's result is not used, so the delegate returns true to give
        // ExecuteFunction a value to send back.
        return await ExecuteFunction(async (user, applicationId) =>
        {
            await _service.DeleteAsync(applicationId ?? user.ApplicationId, id);
            return true;
        });
    }
}
