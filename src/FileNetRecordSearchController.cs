/*
 * Runs a record search for the caller's application: the request body passes through the base
 * class's execute wrapper, the application id is resolved, paging is forced, and the query is
 * handed to the library record search service, whose result becomes the response.
 */
using System;
using GALREVAN.SLibrary.Business;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ApiUtils.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    /// <summary>
    /// Api-Library record services
    /// </summary>
    [Route("v{api-version:apiVersion}/filenet-record")]
    [ApiController]
    public class FileNetRecordSearchController : ApiControllerBase
    {
        private readonly ILibraryRecordSearchService _libraryRecordSearchService;

        public FileNetRecordSearchController(
            ILibraryRecordSearchService libraryRecordSearchService,
            IHttpRequestHelper httpRequestHelper,
            ILogger<ApiControllerBase> logger) : base(httpRequestHelper, logger)
        {
            _libraryRecordSearchService = libraryRecordSearchService;
        }

        [HttpPost("filter")]
        [ProducesResponseType(typeof(IEnumerable<LibraryFilenetRecordSearchDocument>), 200)]
        public virtual async Task<IActionResult> FilterAsync([FromBody] FileSearchQueryModel queryModel)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                // An explicit application id takes precedence; when it is null, the signed-in
                // user's own application id is searched instead.
                var realAppId = appId ?? user.ApplicationId;
                // Any paging the client sent is overwritten, so each call returns at most the
                // first 20 matches.
                queryModel.CurrentPage = 1;
                queryModel.PageSize = 20;

                return await _libraryRecordSearchService.ListAllAsync(realAppId, queryModel);
            });
        }
    }
}
