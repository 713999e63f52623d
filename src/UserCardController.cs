/*
 * Exposes reader-card endpoints: filtering, create, update and delete, batch debt payment, card
 * and template exports, and a photo-import workflow. Each action runs inside the base class's
 * ExecuteFunction, which supplies the acting user and an optional application id, and that id
 * falls back to the user's ApplicationId. Save, delete and payment go to the card service, while
 * Excel and PDF files come from the export service. A photo import saves the uploaded archive to
 * disk, registers a batch, validates it at once and leaves the actual processing to a Hangfire
 * background job. Clients then poll the batch, its details and its result report by batch id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Hangfire;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;
using S_ERP.SLibrary.Models;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.SLibrary.Apis.Controllers
{
    [Route("v{api-version:apiVersion}/user-cards")]
    [ApiController]
    public class UserCardController : ApiControllerBase
    {
        private readonly IUserCardServices _userCardServices;
        private readonly IUserCardExportService _userCardExportService;
        private readonly IUserCardPhotoImportService _userCardPhotoImportService;
        /// <summary>
        /// Used only by the photo import, to read FileSettings:StoragePath on every upload.
        /// </summary>
        private readonly IConfiguration _configuration;

        public UserCardController(IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger, IUserCardServices userCardServices, 
            IUserCardExportService userCardExportService, IUserCardPhotoImportService userCardPhotoImportService, IConfiguration configuration) : base(httpRequestHelper, logger)
        {
            _userCardServices = userCardServices;
            _userCardExportService = userCardExportService;
            _userCardPhotoImportService = userCardPhotoImportService;
            _configuration = configuration;
        }

        [HttpGet("import-template")]
        public async Task<IActionResult> ExportImportTemplateAsync()
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                using var stream = await _userCardExportService.ExportImportTemplateAsync(applicationId);

                // The bytes are copied into an array before the using declaration disposes the
                // stream, so the file result no longer depends on that stream.
                return File(stream.ToArray(),
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    "Mau_file_the_ban_doc.xlsx");
            });
        }

        [HttpPost("filter")]
        public async Task<IActionResult> FilterAsync([FromBody] UserCardQueryModel model)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                return await _userCardServices.FilterAsync(applicationId, model);
            });
        }

        [HttpPost]
        public async Task<IActionResult> CreateAsync([FromBody] UserCardRequestModel model)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // Create and update both go through SaveAsync; only UpdateAsync sets model.Id
                // before the call.
                return await _userCardServices.SaveAsync(applicationId, model, actor);
            });
        }

        [HttpPost("batch-pay-debt")]
        public async Task<IActionResult> BatchPayDebtAsync([FromBody] UserCardBatchPaymentRequestModel model)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _userCardServices.BatchPayDebtAsync(applicationId, model, actor);
            });
        }

        [HttpPost("photo-import/validate")]
        [RequestSizeLimit(524288000)]
        [RequestFormLimits(MultipartBodyLengthLimit = 524288000)]
        [Consumes("multipart/form-data")]
        public async Task<IActionResult> ValidatePhotoImportAsync([FromForm] IFormFile file)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // A missing form field and an empty upload are rejected the same way, before
                // anything touches the disk.
                if (file == null || file.Length == 0)
                {
                    throw new ArgumentException("Vui lòng chọn tệp ZIP hoặc RAR chứa ảnh thẻ bạn đọc.");
                }

                // GetExtension keeps the dot and ToLowerInvariant folds case, so "Cards.RAR"
                // passes as ".rar", while "cards.tar.gz" yields ".gz" and is rejected.
                var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
                if (extension != ".zip" && extension != ".rar")
                {
                    throw new ArgumentException("Tệp tải lên phải có định dạng ZIP, RAR hoặc RAZ.");
                }

                // Checks the file's own length against the same limit as the request attributes.
                if (file.Length > 524288000L)
                {
                    throw new ArgumentException("Dung lượng tệp nén không được vượt quá 500 MB.");
                }

                var storagePath = _configuration.GetValue<string>("FileSettings:StoragePath");
                if (string.IsNullOrWhiteSpace(storagePath))
                {
                    throw new InvalidOperationException("Chưa cấu hình nơi lưu trữ tệp ảnh.");
                }

                // One new id names both the stored archive and the import batch, and it is the
                // handle clients use later to poll the batch.
                var batchId = Guid.NewGuid();
                // Files are grouped per application under the configured root; CreateDirectory
                // does nothing if the folder already exists.
                var folder = Path.Combine(storagePath, applicationId.ToString(), "reader-card-imports");
                Directory.CreateDirectory(folder);
                // The "N" format gives 32 hex digits with no hyphens, so two uploads with the same
                // original name get different paths.
                var zipFilePath = Path.Combine(folder, $"{batchId:N}{extension}");
                // Decides which cleanup runs on failure: once the batch is registered, the service
                // cancels it; before that, only the partly written file is removed.
                var batchCreated = false;
                try
                {
                    // The await using block closes the file before the batch is registered, so the
                    // archive is complete on disk when the service gets its path.
                    await using (var output = System.IO.File.Create(zipFilePath))
                    {
                        await file.CopyToAsync(output);
                        await output.FlushAsync();
                    }

                    await _userCardPhotoImportService.CreateAsync(applicationId, batchId, file.FileName, zipFilePath, actor);
                    batchCreated = true;

                    var validation = await _userCardPhotoImportService.ValidateAsync(applicationId, batchId);
                    // Hangfire records the call as a job and runs it later on a worker, so the
                    // client gets the validation result without waiting for processing. If
                    // enqueueing throws, the catch below still cancels the batch.
                    BackgroundJob.Enqueue(() => _userCardPhotoImportService.ProcessAsync(applicationId, batchId, actor));
                    return validation;
                }
                catch
                {
                    if (batchCreated)
                    {
                        await _userCardPhotoImportService.CancelAsync(applicationId, batchId);
                    }
                    else if (System.IO.File.Exists(zipFilePath))
                    {
                        System.IO.File.Delete(zipFilePath);
                    }

                    // A bare throw rethrows the original exception after cleanup, keeping its
                    // stack trace for ExecuteFunction.
                    throw;
                }
            });
        }

        /// <summary>
        /// The guid constraint means a non-GUID segment never matches this route.
        /// </summary>
        [HttpGet("photo-import/{batchId:guid}")]
        public async Task<IActionResult> GetPhotoImportAsync(Guid batchId)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _userCardPhotoImportService.GetAsync(applicationId, batchId);
            });
        }

        [HttpGet("photo-import/{batchId:guid}/details")]
        public async Task<IActionResult> GetPhotoImportDetailsAsync(Guid batchId)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _userCardPhotoImportService.GetDetailsAsync(applicationId, batchId);
            });
        }

        /// <summary>
        /// The report comes back as something File accepts directly, with no stream copy as in the
        /// other exports.
        /// </summary>
        [HttpGet("photo-import/{batchId:guid}/result-report")]
        public async Task<IActionResult> ExportPhotoImportResultReportAsync(Guid batchId)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                var report = await _userCardPhotoImportService.ExportResultReportAsync(applicationId, batchId);

                return File(report,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Bao_Cao_Import_Anh_The_{DateTime.UtcNow:yyyyMMddHHmmss}.xlsx");
            });
        }

        /// <summary>
        /// Constrained to GUIDs so that a string segment such as a card code does not match this
        /// route.
        /// </summary>
        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetByIdAsync(Guid id)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                return await _userCardServices.GetByIdAsync(applicationId, id);
            });
        }

        [HttpGet("{code}/export-card")]
        public async Task<IActionResult> ExportCardAsync(string code)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                // This looks up a single card by its code rather than its id, and the result
                // always downloads as "The_ban_doc.pdf".
                using var stream = await _userCardExportService.ExportCardAsync(applicationId, code);

                return File(stream.ToArray(),
                    "application/pdf",
                    "The_ban_doc.pdf");
            });
        }

        [HttpPost("export-cards")]
        public async Task<IActionResult> ExportCardsAsync([FromBody] ReaderCardQueryModel model)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                // Because && binds tighter than ||, this throws when the model is null, or when it
                // has no codes and lacks either end of the range. For example, empty codes with
                // startCode 5 and endCode null throws, while one code passes whatever the range
                // holds.
                if (model == null || (model.codes?.Count ?? 0) == 0 && (!model.startCode.HasValue || !model.endCode.HasValue))
                {
                    throw new ArgumentException("Vui lòng chọn danh sách bạn đọc cần in.");
                }

                var applicationId = appId ?? actor.ApplicationId;

                using var stream = await _userCardExportService.ExportCardsAsync(applicationId, model);

                return File(stream.ToArray(),
                    "application/pdf",
                    "The_ban_doc.pdf");
            });
        }

        [HttpPut("{id:guid}")]
        public async Task<IActionResult> UpdateAsync(Guid id, [FromBody] UserCardRequestModel model)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                // The route id overwrites any Id in the body, so the saved record is always the
                // one named in the URL.
                model.Id = id;
                var applicationId = appId ?? actor.ApplicationId;
                return await _userCardServices.SaveAsync(applicationId, model, actor);
            });
        }

        /// <summary>
        /// The ids come from the request body rather than the route, so one call can delete several
        /// cards; the actor is passed along with them.
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> DeleteAsync([FromBody] Guid[] ids)
        {
            return await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                return await _userCardServices.DeleteAsync(applicationId, ids, actor);
            });
        }
    }
}
