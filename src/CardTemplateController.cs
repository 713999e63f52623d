/*
 * Serves card templates over HTTP: listing, fetching by id, creating, updating, and moving a
 * template through publish, unpublish and archive. Every action is forwarded to
 * ICardTemplateService inside the base ExecuteFunction. The service is scoped by the callback's
 * application id, or by the user's ApplicationId when that id is null.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.CardTemplate;
using GALREVAN.SLibrary.Business.CardTemplate.Models;

namespace GALREVAN.SLibrary.Apis.Controllers;

[ApiController]
[Route("v{api-version:apiVersion}/card-templates")]
public sealed class CardTemplateController : ApiControllerBase
{
    /// <summary>
    /// Set once in the constructor; every action delegates to this service.
    /// </summary>
    private readonly ICardTemplateService _cardTemplateService;

    public CardTemplateController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        ICardTemplateService cardTemplateService)
        : base(httpRequestHelper, logger)
    {
        _cardTemplateService = cardTemplateService;
    }

    [HttpGet]
    public async Task<IActionResult> ListAsync()
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            return await _cardTemplateService.ListAsync(applicationId ?? user.ApplicationId);
        });
    }

    /// <summary>
    /// The guid constraint means any templateId that is not a GUID fails to match this route.
    /// </summary>
    [HttpGet("{templateId:guid}")]
    public async Task<IActionResult> GetByIdAsync(Guid templateId)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            return await _cardTemplateService.GetByIdAsync(applicationId ?? user.ApplicationId, templateId);
        });
    }

    [HttpPost]
    public async Task<IActionResult> CreateAsync([FromBody] CardTemplateRequestModel model)
    {
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            // Create and update both go through SaveAsync and differ only in templateId. It is
            // null here and the route id in UpdateAsync, and both pass the acting user along.
            return await _cardTemplateService.SaveAsync(applicationId ?? actor.ApplicationId, templateId: null, model, actor);
        });
    }

    [HttpPut("{templateId:guid}")]
    public async Task<IActionResult> UpdateAsync(Guid templateId, [FromBody] CardTemplateRequestModel model)
    {
        return await ExecuteFunction(async (actor, applicationId) =>
        {
            return await _cardTemplateService.SaveAsync(applicationId ?? actor.ApplicationId, templateId, model, actor);
        });
    }

    /// <summary>
    /// Publish, unpublish and archive are bodiless POST sub-routes on a single template. Only the
    /// route id and the resolved application id reach the service.
    /// </summary>
    [HttpPost("{templateId:guid}/publish")]
    public async Task<IActionResult> PublishAsync(Guid templateId)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            return await _cardTemplateService.PublishAsync(applicationId ?? user.ApplicationId, templateId);
        });
    }

    [HttpPost("{templateId:guid}/unpublish")]
    public async Task<IActionResult> UnpublishAsync(Guid templateId)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            return await _cardTemplateService.UnpublishAsync(applicationId ?? user.ApplicationId, templateId);
        });
    }

    [HttpPost("{templateId:guid}/archive")]
    public async Task<IActionResult> ArchiveAsync(Guid templateId)
    {
        return await ExecuteFunction(async (user, applicationId) =>
        {
            return await _cardTemplateService.ArchiveAsync(applicationId ?? user.ApplicationId, templateId);
        });
    }
}
