/*
 * Imports reader-card photos from an uploaded archive in steps on one batch record. CreateAsync
 * stores the batch. ValidateAsync reads the archive and writes one row per file saying whether it
 * matches a card code. ProcessAsync copies each matched file into storage and points its card's
 * PhotoPath at it. Rows are found again by their archive entry key, so ProcessAsync depends on
 * rows that ValidateAsync wrote for the same archive path. CancelAsync drops the batch, its rows
 * and the archive file, and the report turns the rows into a spreadsheet.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ResPartner;
using GALREVAN.SLibrary.ExportImport.Business;
using Microsoft.EntityFrameworkCore;
using SharpCompress.Archives;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models
{
    public enum PhotoImportStatus
    {
        Pending,
        Validated,
        Done
    }
}

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport
{
    public interface IUserCardPhotoImportService
    {
        Task<PhotoImportBatchEntity> CreateAsync(Guid applicationId, Guid batchId, string fileName, string archivePath, RequestUser actor);
        Task<PhotoImportBatchEntity> ValidateAsync(Guid applicationId, Guid batchId);
        /// <summary>The Hangfire job: stores each matched image and sets it as its card's photo.</summary>
        Task ProcessAsync(Guid applicationId, Guid batchId, RequestUser actor);
        Task CancelAsync(Guid applicationId, Guid batchId);
        Task<PhotoImportBatchEntity> GetAsync(Guid applicationId, Guid batchId);
        Task<List<PhotoImportRowEntity>> GetDetailsAsync(Guid applicationId, Guid batchId);
        Task<byte[]> ExportResultReportAsync(Guid applicationId, Guid batchId);
    }

    /// <summary>A .zip or .rar of card photos, each named after the card code it belongs to.</summary>
    public class UserCardPhotoImportService(SLibraryDbContext db, IConfiguration configuration) : IUserCardPhotoImportService
    {
        /// <summary>
        /// Compared against the lowercased extension, so .JPG or .Png count as images.
        /// </summary>
        private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png"];

        public async Task<PhotoImportBatchEntity> CreateAsync(Guid applicationId, Guid batchId, string fileName, string archivePath, RequestUser actor)
        {
            // The caller supplies the batch id and the archive path; the archive is first opened
            // in ValidateAsync.
            var batch = new PhotoImportBatchEntity
            {
                Id = batchId, ApplicationId = applicationId, FileName = fileName, ArchivePath = archivePath, CreatedBy = actor.UserId,
                CreatedAt = DateTime.UtcNow
            };
            db.Add(batch);
            await db.SaveChangesAsync();
            return batch;
        }

        /// <summary>Matches each image's name, without extension, to a card code; an unmatched one has a reason.</summary>
        public async Task<PhotoImportBatchEntity> ValidateAsync(Guid applicationId, Guid batchId)
        {
            var batch = await GetAsync(applicationId, batchId);
            // All card codes of the application are loaded once and matched in memory; matching is
            // exact and case-sensitive.
            var codes = await db.Rows<UserCardEntity>(applicationId).Select(x => x.Code).ToListAsync();
            using var archive = ArchiveFactory.Open(batch.ArchivePath);
            var rows = archive.Entries.Where(x => !x.IsDirectory).Select(entry =>
            {
                // Folders inside the archive play no part in matching. An entry photos/R001.PNG
                // gives the file name R001.PNG and the card code R001, while the full entry key is
                // kept to find the entry again during processing.
                var name = Path.GetFileName(entry.Key);
                var code = Path.GetFileNameWithoutExtension(name);
                // The extension is checked before the code, so a non-image named after a real card
                // gets NotAnImage. A null reason marks a match.
                return new PhotoImportRowEntity
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, BatchId = batchId, EntryKey = entry.Key, FileName = name, CardCode = code,
                    Reason = !ImageExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()) ? "NotAnImage"
                        : !codes.Contains(code) ? "UserCardNotFound" : null
                };
            }).ToList();
            db.AddRange(rows);
            // Unmatched counts both non-images and unknown codes.
            batch.TotalImages = rows.Count;
            batch.Matched = rows.Count(x => x.Reason == null);
            batch.Unmatched = batch.TotalImages - batch.Matched;
            batch.Status = PhotoImportStatus.Validated;
            await db.SaveChangesAsync();
            return batch;
        }

        public async Task ProcessAsync(Guid applicationId, Guid batchId, RequestUser actor)
        {
            var batch = await GetAsync(applicationId, batchId);
            // Only matched rows are kept, keyed by entry key so each entry can be looked up while
            // walking the archive.
            var rows = (await GetDetailsAsync(applicationId, batchId)).Where(x => x.Reason == null).ToDictionary(x => x.EntryKey);
            // Cards are keyed by code so that a row's CardCode finds its card.
            var cards = await db.Rows<UserCardEntity>(applicationId).ToDictionaryAsync(x => x.Code);
            var folder = Path.Combine(configuration["FileSettings:StoragePath"], applicationId.ToString(), "reader-card-photos");
            Directory.CreateDirectory(folder);
            using (var archive = ArchiveFactory.Open(batch.ArchivePath))
                foreach (var entry in archive.Entries.Where(x => rows.ContainsKey(x.Key)))
                {
                    var row = rows[entry.Key];
                    var card = cards[row.CardCode];
                    // The stored file is named by the card id in N format plus the lowercased
                    // extension, so a later import for the same card with the same extension
                    // overwrites it. When two matched files share a code, the one later in the
                    // archive becomes the photo.
                    card.PhotoPath = Path.Combine(folder, $"{card.Id:N}{Path.GetExtension(row.FileName).ToLowerInvariant()}");
                    await using (var file = File.Create(card.PhotoPath))
                        await entry.OpenEntryStream().CopyToAsync(file);
                    row.Imported = true;
                }
            // Everything is saved in one call after all files are copied; a failure while copying
            // throws before this save.
            batch.Status = PhotoImportStatus.Done;
            await db.SaveChangesAsync();
        }

        public async Task CancelAsync(Guid applicationId, Guid batchId)
        {
            var batch = await GetAsync(applicationId, batchId);
            db.RemoveRange(await GetDetailsAsync(applicationId, batchId));
            db.Remove(batch);
            await db.SaveChangesAsync();
            // The archive file is deleted only after the database removal has been saved.
            File.Delete(batch.ArchivePath);
        }

        public Task<PhotoImportBatchEntity> GetAsync(Guid applicationId, Guid batchId) =>
            db.FindOrThrowAsync<PhotoImportBatchEntity>(applicationId, batchId, "PhotoImportNotFound");

        public async Task<List<PhotoImportRowEntity>> GetDetailsAsync(Guid applicationId, Guid batchId)
        {
            // Called for its not-found check, so an unknown batch throws instead of giving an
            // empty list.
            await GetAsync(applicationId, batchId);
            return await db.Rows<PhotoImportRowEntity>(applicationId).Where(x => x.BatchId == batchId).OrderBy(x => x.FileName).ToListAsync();
        }

        public async Task<byte[]> ExportResultReportAsync(Guid applicationId, Guid batchId) =>
            ExcelSheet.Write(["Tệp ảnh", "Mã thẻ", "Kết quả", "Lý do"],
                (await GetDetailsAsync(applicationId, batchId)).Select(x => new object[]
                {
                    x.FileName, x.CardCode, x.Imported ? "Đã nhập" : x.Reason == null ? "Hợp lệ" : "Không khớp", x.Reason
                })).ToArray();
    }
}
