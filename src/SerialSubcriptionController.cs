/*
 * Exposes serial order operations over HTTP: filtered listing, fetching one order by id, creating
 * an order and publishing an issue. Each action passes a callback to the inherited
 * ExecuteFunction. That callback receives the caller and an optional application id, resolves the
 * target application, and forwards it with the request body or route id and the caller to
 * ISerialOrderService. The service result is returned from the callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Service;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    /// <summary>
    /// SerialSubscriptionV2Controller uses this same route template and is marked for API version
    /// 2.0, so the two are told apart by the api-version segment of the path.
    /// </summary>
    [Route("v{api-version:apiVersion}/serial-subscription")]
    [ApiController]
    public class SerialSubcriptionController : ApiControllerBase
    {
        /// <summary>
        /// Set once in the constructor; every action here delegates its work to it.
        /// </summary>
        private readonly ISerialOrderService _serialOrderService;

        public SerialSubcriptionController(
            IHttpRequestHelper httpRequestHelper,
            ILogger<ApiControllerBase> logger,
            ISerialOrderService serialOrderService
            ) : base(
                httpRequestHelper,
                logger
                )
        {
            _serialOrderService = serialOrderService;
        }

        [HttpPost("filter")]
        public async Task<IActionResult> GetSerialOrders([FromBody] SerialOrderFilterModel model)
        {
            return await this.ExecuteFunction<Pagination<SerialOrderModel>>(async (actor, appId) =>
            {
                // appId is nullable, and when it is null the actor's own ApplicationId is used:
                // with appId null and actor.ApplicationId A, the service receives A.
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialOrderService.GetSerialOrders(
                    applicationId,
                    model,
                    actor);
            });
        }

        /// <summary>
        /// The guid constraint means an id that is not a GUID fails route matching instead of
        /// reaching this action.
        /// </summary>
        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetByIdAsync(Guid id)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialOrderService.GetSerialOrderById(
                        applicationId,
                        id,
                        actor);
            });
        }

        [HttpPost]
        public async Task<IActionResult> CreateAsync([FromBody] SerialOrderModel model)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _serialOrderService.CreateSerialModel(
                    applicationId,
                    model,
                    actor);
            });
        }

        /// <summary>
        /// This body is a SerialIssueConfirmRequest, whereas the V2 controller's issues/publish
        /// action takes a list of line items.
        /// </summary>
        [HttpPost("issues/publish")]
        public async Task<IActionResult> PublishIssueAsync([FromBody] SerialIssueConfirmRequest model)
        {
            return await this.ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                return await _serialOrderService.PublishSerialIssue(
                    applicationId,
                    model,
                    actor);
            });
        }
    }
}
