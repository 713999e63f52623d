/*
 * Exposes records over HTTP through IFilenetRecordService inside ExecuteFunction: a filter
 * endpoint, lookup by id, a save path shared by create and update, and a bulk delete. Create and
 * update both call SaveAsync with the acting user, and they differ only in that update stamps the
 * route id onto the model first. The application scope is the delegate's appId when given, else
 * the caller's ApplicationId.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Apis.Controllers;
    [Route("v{api-version:apiVersion}/filenet-records")]
    [ApiController]
    public class FilenetRecordController: ApiControllerBase
    {
        private readonly IFilenetRecordService _filenetRecordService;
        public FilenetRecordController(
                IHttpRequestHelper httpRequestHelper,
                ILogger<ApiControllerBase> logger,
                IFilenetRecordService filenetRecordService

            ):base(httpRequestHelper, logger)
        {
            _filenetRecordService = filenetRecordService;
        }

        /// <summary>
        /// Filter Filenet Records Apis
        /// </summary>
        [HttpPost("filter")]
        public async Task<IActionResult> FilterAsync([FromBody] FilenetRecordQueryModel model)
        {
            // Filtering uses POST so the query model travels in the JSON body.
            return await ExecuteFunction(async (user, appId) => await _filenetRecordService.FilterAsync(appId ?? user.ApplicationId, model));
        }

        /// <summary>
        /// Get one Filenet Record by Id Apis
        /// </summary>
        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetByIdAsync(Guid id)
        {
            return await ExecuteFunction(async (user, appId) => await _filenetRecordService.GetByIdAsync(appId ?? user.ApplicationId, id));
        }


        /// <summary>
        /// Create Filenet Record Apis
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateAsync([FromBody] FilenetRecordRequestModel model)
        {
            return await ExecuteFunction(async (actor, appId) => await _filenetRecordService.SaveAsync(appId ?? actor.ApplicationId, model, actor));
        }

        /// <summary>
        /// Update Filenet Record Apis
        /// </summary>
        [HttpPut("{id:guid}")]
        public async Task<IActionResult> UpdateAsync(Guid id,[FromBody] FilenetRecordRequestModel model)
        {
            return await ExecuteFunction(async (actor, appId) =>
                {
                    // The route id overwrites whatever Id the body carried, so PUT
                    // filenet-records/{id} saves against that id. The assignment has to come
                    // before SaveAsync, which receives this same model.
                    model.Id = id;

                    return await _filenetRecordService.SaveAsync(appId ?? actor.ApplicationId, model, actor);
                });
        }

        /// <summary>
        /// Delete Filenet Record Apis
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> DeleteAsync([FromBody] Guid[] ids)
        {
            // The ids arrive as a JSON array in the body, such as two GUIDs in brackets, so one
            // DELETE can target several records; the route carries no id.
            return await ExecuteFunction(async (actor, appId) => await _filenetRecordService.DeleteAsync(appId ?? actor.ApplicationId, ids, actor));
        }
    }
