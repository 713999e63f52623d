/*
 * Accepts an Excel workbook of user cards for a library and hands its bytes to the import service
 * to start a batch. It then exposes that batch by id for confirmation, status, paged rows and a
 * downloadable error workbook. Every action runs inside the base ExecuteFunction wrapper, which
 * supplies the request user and an optional application id; when that id is null, the user's own
 * ApplicationId is used.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

namespace GALREVAN.SLibrary.Apis.Controllers;

[ApiController]
[Route("v{api-version:apiVersion}/user-cards/excel-import")]
public sealed class UserCardExcelImportController(
    IHttpRequestHelper helper,
    ILogger<ApiControllerBase> logger,
    IUserCardExcelImportService service) : ApiControllerBase(helper, logger)
{
    [HttpPost("validate")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(22020096)]
    [RequestFormLimits(MultipartBodyLengthLimit = 22020096)]
    public Task<IActionResult> ValidateAsync([FromForm] IFormFile file, [FromForm] Guid libraryId) =>
        ExecuteFunction(async (RequestUser actor, Guid? appId) =>
        {
            // A file of exactly 20,971,520 bytes passes. One byte more, an empty or missing file,
            // or a name not ending in .xlsx in any letter case throws ArgumentException before
            // anything is read.
            if (file == null || file.Length == 0 || file.Length > 20 * 1024 * 1024 ||
                !file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Chọn file .xlsx có dung lượng tối đa 20 MB.");
            // The whole upload is buffered in memory and passed on as an array, and the copy is
            // cancelled if the client aborts the request.
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream, HttpContext.RequestAborted);
            return await service.StartAsync(appId ?? actor.ApplicationId, libraryId, file.FileName, stream.ToArray(), actor);
        });

    [HttpPost("{batchId:guid}/confirm")]
    public Task<IActionResult> ConfirmAsync(Guid batchId) =>
        ExecuteFunction(async (RequestUser actor, Guid? appId) => await service.ConfirmAsync(appId ?? actor.ApplicationId, batchId, actor));

    [HttpGet("{batchId:guid}")]
    public Task<IActionResult> GetAsync(Guid batchId) =>
        ExecuteFunction(async (RequestUser actor, Guid? appId) => await service.GetAsync(appId ?? actor.ApplicationId, batchId, actor));

    [HttpGet("{batchId:guid}/rows")]
    public Task<IActionResult> RowsAsync(Guid batchId, [FromQuery] string? status, [FromQuery] int page = 1, [FromQuery] int pageSize = 20) =>
        ExecuteFunction(async (RequestUser actor, Guid? appId) =>
            await service.GetRowsAsync(appId ?? actor.ApplicationId, batchId, status, page, pageSize, actor));

    [HttpGet("{batchId:guid}/errors")]
    public Task<IActionResult> ErrorsAsync(Guid batchId) =>
        ExecuteFunction(async (RequestUser actor, Guid? appId) =>
        {
            byte[] bytes = await service.ExportErrorsAsync(appId ?? actor.ApplicationId, batchId, actor);
            return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Ban_doc_loi.xlsx");
        });
}
