/*
 * Keeps an application's catalogue records and offers one keyword search over Title, Author,
 * Publisher and Isbn, sorted by Title. FilterAsync returns that search as pages of entities.
 * ListAllAsync runs the same search and pagination and maps the returned page onto search
 * documents for ILibraryRecordSearchService. Saving chooses insert or update from the request's
 * Id, and deleting clears the records' collection mappings before removing the records.
 */
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.CollectionManager;
using GALREVAN.SLibrary.Entities.Node;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Models
{
    /// <summary>A catalogue entry; an empty Id asks for a new one.</summary>
    public class FilenetRecordRequestModel
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Publisher { get; set; }
        public int? PublicationYear { get; set; }
        public string Isbn { get; set; }
    }

    public class FilenetRecordQueryModel : KeywordQueryModel;
}

namespace GALREVAN.SLibrary.Business.Model
{
    /// <summary>
    /// Shares every field of the request model.
    /// </summary>
    public class LibraryFilenetRecordSearchDocument : FilenetRecordRequestModel;
}

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord
{
    public interface IFilenetRecordService
    {
        Task<Pagination<FilenetRecordEntity>> FilterAsync(Guid applicationId, FilenetRecordQueryModel query);
        Task<FilenetRecordEntity> GetByIdAsync(Guid applicationId, Guid id);
        Task<FilenetRecordEntity> SaveAsync(Guid applicationId, FilenetRecordRequestModel model, RequestUser actor);
        Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor);
    }

    public class FilenetRecordService(SLibraryDbContext db) : IFilenetRecordService, ILibraryRecordSearchService
    {
        public const string NotFound = "FilenetRecordNotFound";

        public Task<Pagination<FilenetRecordEntity>> FilterAsync(Guid applicationId, FilenetRecordQueryModel query) =>
            Search(applicationId, query?.Keyword).ToPaginationAsync(query);

        /// <summary>
        /// Only the page selected by the query is read and mapped, not every record.
        /// </summary>
        public async Task<List<LibraryFilenetRecordSearchDocument>> ListAllAsync(Guid applicationId, FileSearchQueryModel query) =>
            (await Search(applicationId, query?.Keyword).ToPaginationAsync(query)).Content
            .Select(AutoMapperUtils.AutoMap<FilenetRecordEntity, LibraryFilenetRecordSearchDocument>).ToList();

        public Task<FilenetRecordEntity> GetByIdAsync(Guid applicationId, Guid id) =>
            db.FindOrThrowAsync<FilenetRecordEntity>(applicationId, id, NotFound);

        /// <summary>
        /// An Id of Guid.Empty inserts a new record; any other id updates the stored record found
        /// by GetByIdAsync, so an unknown id is never turned into an insert.
        /// </summary>
        public async Task<FilenetRecordEntity> SaveAsync(Guid applicationId, FilenetRecordRequestModel model, RequestUser actor) =>
            model.Id == Guid.Empty
                ? await db.InsertAsync(applicationId, new FilenetRecordEntity().Fill(model), actor.UserId)
                : await db.UpdateAsync((await GetByIdAsync(applicationId, model.Id)).Fill(model), actor.UserId);

        public async Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor)
        {
            // Mappings that point at the records are marked for removal first, so no collection
            // keeps rows for deleted records. The result is true whenever RemoveAsync returns
            // without throwing.
            db.RemoveRange(await db.Rows<CollectionNodeMapEntity>(applicationId).Where(x => ids.Contains(x.NodeId)).ToListAsync());
            await db.RemoveAsync<FilenetRecordEntity>(applicationId, ids, NotFound);
            return true;
        }

        /// <summary>
        /// FilterAsync and ListAllAsync share this query, so both search the same fields in the
        /// same order.
        /// </summary>
        private IQueryable<FilenetRecordEntity> Search(Guid applicationId, string keyword) =>
            db.Rows<FilenetRecordEntity>(applicationId)
                .WhereKeyword(keyword, x => x.Title, x => x.Author, x => x.Publisher, x => x.Isbn)
                .OrderBy(x => x.Title);
    }
}

namespace GALREVAN.SLibrary.Business
{
    public interface ILibraryRecordSearchService
    {
        Task<List<LibraryFilenetRecordSearchDocument>> ListAllAsync(Guid applicationId, FileSearchQueryModel query);
    }
}
