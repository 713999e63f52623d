/*
 * Exposes HTTP endpoints for readers' library entry and exit history under a versioned
 * reader-attendances route. Each action hands a lambda to the base class's ExecuteFunction, which
 * supplies the current user and an optional application id. The lambda uses that id or, when it is
 * null, the user's own application id, and then calls the attendance service. Check-in and
 * check-out also pass the acting user's id and name. The listing wraps its rows and total count in
 * a single object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ReaderAttendance;
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    /// <summary>
    /// API quản lý lược sử ra/vào thư viện của độc giả
    /// </summary>
    [Route("v{api-version:apiVersion}/reader-attendances")]
    [ApiController]
    public sealed class ReaderAttendanceController(
        IHttpRequestHelper httpRequestHelper,
        ILogger<ApiControllerBase> logger,
        IReaderAttendanceService service)
        : ApiControllerBase(httpRequestHelper, logger)
    {
        /// <summary>
        /// The service is the controller's only state, so every action delegates its work to it.
        /// </summary>
        private readonly IReaderAttendanceService _service = service;

        [HttpGet("active-session")]
        public async Task<IActionResult> GetActiveSessionAsync([FromQuery] string cardNumber)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                return await _service.GetCurrentActiveSessionAsync(applicationId ?? user.ApplicationId, cardNumber);
            });
        }

        [HttpGet("unreturned-on-site-books")]
        public async Task<IActionResult> GetUnreturnedOnSiteBooksAsync([FromQuery] string cardNumber, [FromQuery] Guid? readerCardId = default)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                // readerCardId is optional and defaults to null, so a caller may supply only the
                // card number.
                return await _service.GetUnreturnedOnSiteBooksAsync(applicationId ?? user.ApplicationId, cardNumber, readerCardId);
            });
        }

        [HttpPost("check-in")]
        public async Task<IActionResult> CheckInAsync([FromBody] ReaderCheckInRequestModel model)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                // The acting user's id and name are passed along with the request body, so the
                // service receives who performed the check-in and not just the reader data.
                return await _service.CheckInAsync(
                    applicationId ?? user.ApplicationId,
                    user.UserId,
                    user.UserName,
                    model
                );
            });
        }

        [HttpPost("check-out")]
        public async Task<IActionResult> CheckOutAsync([FromBody] ReaderCheckOutRequestModel model)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                return await _service.CheckOutAsync(
                    applicationId ?? user.ApplicationId,
                    user.UserId,
                    user.UserName,
                    model
                );
            });
        }

        [HttpGet]
        public async Task<IActionResult> ListAsync([FromQuery] ReaderAttendanceQueryModel query)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                // The service returns a tuple, which is split so the response carries Data with
                // the rows and TotalRecord with the count.
                var (list, totalRecord) = await _service.ListAsync(applicationId ?? user.ApplicationId, query);
                return new { Data = list, TotalRecord = totalRecord };
            });
        }
    }
}
