/*
 * Serves read-only lookups of stock quants by lot id through three routes that all make the same
 * service call. Each action runs inside the base class's ExecuteFunction, which passes in the
 * calling user and an optional application id, and that id scopes the lookup.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.StockQuants;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    [Route("v{api-version:apiVersion}/stock-quant")]
    [ApiController]
    public class StockQuantController : ApiControllerBase
    {
        /// <summary>
        /// Set once in the constructor and shared by all three actions; the controller holds no
        /// other state.
        /// </summary>
        private readonly IStockQuantLibraryService _stockQuantService;

        public StockQuantController(
            IHttpRequestHelper httpRequestHelper,
            ILogger<StockQuantController> logger,
            IStockQuantLibraryService stockQuantService)
            : base(httpRequestHelper, logger)
        {
            _stockQuantService = stockQuantService;
        }

        [HttpGet("by-lot/{lotId}")]
        public async Task<IActionResult> GetByLotIdAsync(string lotId)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                // A null applicationId falls back to the user's own ApplicationId, so the caller's
                // application scopes the lookup unless an explicit id is supplied.
                var appId = applicationId ?? user.ApplicationId;
                return await _stockQuantService.GetByLotIdAsync(appId, lotId);
            });
        }

        /// <summary>
        /// A second path form of the same lookup with an identical body, so a change to one action
        /// must be repeated in the other two.
        /// </summary>
        [HttpGet("by-lot-id/{lotId}")]
        public async Task<IActionResult> GetByLotIdAliasAsync(string lotId)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                var appId = applicationId ?? user.ApplicationId;
                return await _stockQuantService.GetByLotIdAsync(appId, lotId);
            });
        }

        /// <summary>
        /// The query-string form, e.g. by-lot?lotId=L1, which forwards the bound value unchanged to
        /// the same service call.
        /// </summary>
        [HttpGet("by-lot")]
        public async Task<IActionResult> GetByLotFromQueryAsync([FromQuery] string lotId)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                var appId = applicationId ?? user.ApplicationId;
                return await _stockQuantService.GetByLotIdAsync(appId, lotId);
            });
        }
    }
}
