/*
 * Serves the library dashboard summary for one application, taking the application id from
 * ExecuteFunction or, when that is null, from the caller.
 */
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.Dashboard;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Route("v{api-version:apiVersion}/library-dashboard")]
[ApiController]
public class LibraryDashboardController : ApiControllerBase
{
    private readonly ILibraryDashboardService _dashboardService;

    public LibraryDashboardController(IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger, 
        ILibraryDashboardService dashboardService) : base(httpRequestHelper, logger)
    {
        _dashboardService = dashboardService;
    }

    /// <summary>
    /// The refresh flag comes from the query string and defaults to false, so GET
    /// v1/library-dashboard/summary passes false and adding ?refresh=true passes true to the
    /// service.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummaryAsync([FromQuery] bool refresh = false)
    {
        return await ExecuteFunction(async (user, appId) =>
            await _dashboardService.GetSummaryAsync(appId ?? user.ApplicationId, refresh));
    }
}
