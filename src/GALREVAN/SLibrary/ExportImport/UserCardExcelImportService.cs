/*
 * Imports reader cards from an uploaded .xlsx in two steps. StartAsync reads every row, records an
 * error code in Message or leaves it null when the row is valid, and stores a batch with all its
 * rows. ConfirmAsync then turns the valid rows into cards through the card service and marks the
 * batch confirmed, refusing a second confirm. The remaining calls page through a batch's rows by
 * status and export the invalid ones with their errors. Validity is decided everywhere by whether
 * Message is null.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

public interface IUserCardExcelImportService
{
    Task<CardImportBatchEntity> StartAsync(Guid applicationId, Guid libraryId, string fileName, byte[] content, RequestUser actor);
    Task<CardImportBatchEntity> ConfirmAsync(Guid applicationId, Guid batchId, RequestUser actor);
    Task<CardImportBatchEntity> GetAsync(Guid applicationId, Guid batchId, RequestUser actor);
    Task<Pagination<CardImportRowEntity>> GetRowsAsync(Guid applicationId, Guid batchId, string status, int page, int pageSize, RequestUser actor);
    Task<byte[]> ExportErrorsAsync(Guid applicationId, Guid batchId, RequestUser actor);
}

/// <summary>Reader cards from an .xlsx laid out as the import template; the valid rows become cards on confirm.</summary>
public class UserCardExcelImportService(SLibraryDbContext db, IUserCardServices cards) : IUserCardExcelImportService
{
    public async Task<CardImportBatchEntity> StartAsync(Guid applicationId, Guid libraryId, string fileName, byte[] content, RequestUser actor)
    {
        // All existing card codes of the application are loaded once, so each row is checked
        // against them in memory.
        var taken = await db.Rows<UserCardEntity>(applicationId).Select(x => x.Code).ToListAsync();
        var rows = ReadRows(content);
        // ??= keeps an InvalidDate message set by ReadRows. Otherwise the checks run in order:
        // missing code or name, then a code already seen on an earlier row, then a code used by an
        // existing card. If rows 2 and 5 share code A, row 5 gets DuplicateCodeInFile even when
        // row 2 is itself invalid.
        foreach (var row in rows)
            row.Message ??= string.IsNullOrWhiteSpace(row.Code) || string.IsNullOrWhiteSpace(row.FullName) ? "MissingCodeOrName"
                : rows.First(x => x.Code == row.Code) != row ? "DuplicateCodeInFile"
                : taken.Contains(row.Code) ? "UserCardCodeTaken" : null;
        // Valid is counted after every row has been marked, and the entity derives Invalid as
        // Total minus Valid.
        var batch = new CardImportBatchEntity
        {
            LibraryId = libraryId, FileName = fileName, Total = rows.Count, Valid = rows.Count(x => x.Message == null), CreatedBy = actor.UserId
        };
        // batch.Id is read only after InsertAsync, because the rows below need it as their
        // BatchId.
        await db.InsertAsync(applicationId, batch);
        // Each row gets its own new Id, plus the tenant and batch ids, before it is staged.
        rows.ForEach(row => (row.Id, row.ApplicationId, row.BatchId) = (Guid.NewGuid(), applicationId, batch.Id));
        db.AddRange(rows);
        await db.SaveChangesAsync();
        return batch;
    }

    public async Task<CardImportBatchEntity> ConfirmAsync(Guid applicationId, Guid batchId, RequestUser actor)
    {
        var batch = await GetAsync(applicationId, batchId, actor);
        // A second confirm throws ImportAlreadyConfirmed instead of creating the cards again.
        if (batch.Confirmed) throw new ArgumentException("ImportAlreadyConfirmed");
        // Only rows whose Message is null become cards, in row-number order; if a save throws, the
        // batch is not marked confirmed.
        foreach (var row in await Rows(applicationId, batchId, "valid").ToListAsync())
        {
            var card = AutoMapperUtils.AutoMap<CardImportRowEntity, UserCardRequestModel>(row);
            (card.Id, card.LibraryId) = (Guid.Empty, batch.LibraryId);
            await cards.SaveAsync(applicationId, card, actor);
        }
        batch.Confirmed = true;
        await db.SaveChangesAsync();
        return batch;
    }

    public Task<CardImportBatchEntity> GetAsync(Guid applicationId, Guid batchId, RequestUser actor) =>
        db.FindOrThrowAsync<CardImportBatchEntity>(applicationId, batchId, "ImportBatchNotFound");

    public async Task<Pagination<CardImportRowEntity>> GetRowsAsync(Guid applicationId, Guid batchId, string status, int page, int pageSize, RequestUser actor)
    {
        // The batch is checked first, so an unknown id fails with ImportBatchNotFound rather than
        // returning an empty page; any status other than null or "valid" selects the invalid rows.
        await GetAsync(applicationId, batchId, actor);
        return await Rows(applicationId, batchId, status).ToPaginationAsync(new PaginationRequest { CurrentPage = page, PageSize = pageSize });
    }

    public async Task<byte[]> ExportErrorsAsync(Guid applicationId, Guid batchId, RequestUser actor)
    {
        await GetAsync(applicationId, batchId, actor);
        var rows = await Rows(applicationId, batchId, "invalid").ToListAsync();
        // The header is TemplateColumns plus one extra last column, and each row's values follow
        // that order, with Message at the end.
        return ExcelSheet.Write(UserCardExportService.TemplateColumns.Append("Lỗi"), rows.Select(x => new object[]
        {
            x.Code, x.FullName, x.BirthDate, x.Email, x.Phone, x.ExpiryDate, x.Message
        })).ToArray();
    }

    /// <summary>The batch's rows, "valid" or "invalid" ones when a status is given.</summary>
    private IQueryable<CardImportRowEntity> Rows(Guid applicationId, Guid batchId, string status) =>
        db.Rows<CardImportRowEntity>(applicationId).Where(x => x.BatchId == batchId
            && (status == null || (status == "valid") == (x.Message == null))).OrderBy(x => x.RowNumber);

    /// <summary>
    /// Cells are read by position as laid out in TemplateColumns: 1 code, 2 name, 3 birth date, 4
    /// email, 5 phone, 6 expiry.
    /// </summary>
    private static List<CardImportRowEntity> ReadRows(byte[] content) =>
        ExcelSheet.Read(new MemoryStream(content), line =>
        {
            string Text(int column) => line.Cell(column).GetString().Trim();
            // The non-short-circuit & makes both TryDate calls run, which the compiler requires
            // before both out values can be used; a bad date in either column marks the row
            // InvalidDate.
            var dated = ExcelSheet.TryDate(line.Cell(3), out var birthDate) & ExcelSheet.TryDate(line.Cell(6), out var expiryDate);
            return new CardImportRowEntity
            {
                RowNumber = line.RowNumber(), Code = Text(1), FullName = Text(2), Email = Text(4), Phone = Text(5),
                BirthDate = birthDate, ExpiryDate = expiryDate, Message = dated ? null : "InvalidDate"
            };
        });
}
