/*
 * Version 2.0 of the serial subscription API, for authorized callers only. Most actions resolve an
 * application id, then pass the body or route id and the caller to ISerialSubscriptionService. The
 * packaging action instead queries INodeService for nodes of type serial-issue. Every action runs
 * inside the inherited ExecuteFunction callback, which supplies the caller and an optional
 * application id. Deletion comes in a single-id and a batch form, and publishing in a single-item
 * and a list form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    [Route("v{api-version:apiVersion}/serial-subscription")]
    [ApiVersion("2.0")]
    [ApiController]
    [Authorize]
    public class SerialSubscriptionV2Controller : ApiControllerBase
    {
        private readonly ISerialSubscriptionService _serialSubscriptionService;
        /// <summary>
        /// Used only by the packaging action, to read file-management nodes.
        /// </summary>
        private readonly INodeService _nodeService;

        private const string SerialSubscriptionCreate = "SS002";
        private const string SerialSubscriptionRead = "SS001";
        private const string SerialSubscriptionUpdate = "SS003";
        private const string SerialSubscriptionDelete = "SS004";
        private const string SerialSubscriptionReadReceiptSchedule = "SS005";
        
        public SerialSubscriptionV2Controller(
            IHttpRequestHelper httpRequestHelper,
            ILogger<ApiControllerBase> logger,
            ISerialSubscriptionService serialSubscriptionService,
            INodeService nodeService
            ) : base(
            httpRequestHelper,
            logger
            )
        {
            _serialSubscriptionService = serialSubscriptionService;
            _nodeService = nodeService;
        }

        [HttpPost("filter")]
        public async Task<IActionResult> GetSerialOrders([FromBody] SerialSubscriptionFilterModel model)
        {

            return await this.ExecuteFunction<Pagination<SerialSubscriptionModel>>(async (actor, appId) =>
            {
                // When appId is null, the caller's own ApplicationId becomes the target, as in
                // every action below except the batch delete.
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialSubscriptionService.GetSerialSubscriptions(
                    applicationId,
                    model,
                    actor);
            });
        }

        [HttpPost("packaging")]
        public async Task<IActionResult> GetSerialIssuePackaged([FromBody] GALREVAN.FileManagementService.Models.NodeQueryModel model)
        {
            return await this.ExecuteFunction<Pagination<NodeEntity>>(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                
                // A missing body becomes an empty query, so the assignments below never write to
                // null.
                model ??= new();
                
                // ApplicationId, Type and Types are overwritten whatever the client sent, so this
                // endpoint can only return serial-issue nodes of the resolved application. Any
                // other query fields still come from the client.
                model.ApplicationId = applicationId;
                model.Type = "serial-issue";
                model.Types = new List<string>
                {
                    "serial-issue"
                };

                return await _nodeService.GetAllAsync(applicationId, model);
            });
        }
        
        /// <summary>
        /// DeleteAsync shares this route template and the guid constraint; the HTTP verb decides
        /// which of the two runs.
        /// </summary>
        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetByIdAsync(Guid id)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialSubscriptionService.GetSerialSubscriptionById(
                    applicationId,
                    id,
                    actor);
            });
        }

        [HttpPost]
        public async Task<IActionResult> CreateAsync([FromBody] SerialSubscriptionModel model)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _serialSubscriptionService.CreateSerialSubscription(
                    applicationId,
                    model,
                    actor);
            });
        }
        
        /// <summary>
        /// The file is bound from multipart form data and handed on unread, so parsing and checking
        /// happen in the service.
        /// </summary>
        [HttpPost("file-import/issues")]
        public async Task<IActionResult> ImportFileExcelAsync([FromForm] IFormFile file)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                
                return await _serialSubscriptionService.ImportFileExcelAsync(
                    applicationId,
                    file,
                    actor);
            });
        }

        [HttpDelete("{id:guid}")]
        public async Task<IActionResult> DeleteAsync(Guid id)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                
                return await _serialSubscriptionService.DeleteSerialSubscription(
                    applicationId,
                    id,
                    actor);
            });
        }
        
        /// <summary>
        /// The literal segment many is not a GUID, so it never matches the {id:guid} delete route
        /// and the two do not collide.
        /// </summary>
        [HttpDelete("many")]
        public async Task<IActionResult> DeleteManySerialSubscription([FromBody] List<Guid> ids, [FromQuery] Guid applicationId = default)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                // The conditional binds looser than ??, so a non-empty applicationId query value
                // wins, then appId, then the actor's own id. With ?applicationId=X and appId Y, X
                // is used. With no query value (Guid.Empty) and appId null, actor.ApplicationId is
                // used.
                var targetApplicationId = applicationId != Guid.Empty ? applicationId : appId ?? actor.ApplicationId;
                await _serialSubscriptionService.DeleteManySerialSubscription(targetApplicationId, ids, actor);
                // The service call's outcome is not read; returning true gives the callback a
                // value to send back.
                return true;
            });
        }
        
        /// <summary>
        /// The singular issue path takes one line item, while issues/publish below takes a list and
        /// calls PublishSerialIssues.
        /// </summary>
        [HttpPost("issue/publish")]
        public async Task<IActionResult> PublishIssueAsync([FromBody] SerialSubscriptionLineItem model)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialSubscriptionService.PublishSerialIssue(
                    applicationId,
                    model,
                    actor);
            });
        }
        
        /// <summary>
        /// This is the same path as the first controller's publish action but with a different
        /// body: a list of SerialSubscriptionLineItem passed whole to the service.
        /// </summary>
        [HttpPost("issues/publish")]
        public async Task<IActionResult> PublishIssuesAsync([FromBody] List<SerialSubscriptionLineItem> models)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialSubscriptionService.PublishSerialIssues(
                    applicationId,
                    models,
                    actor);
            });
        }
    }
}
