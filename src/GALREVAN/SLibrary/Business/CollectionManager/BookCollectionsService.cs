/*
 * Manages collections and the mapping rows that place catalogue records in them.
 * BookCollectionsService handles the collections themselves, and its delete also clears that
 * collection's mappings. BookCollectionsMapNodesService reads and changes those mappings, and it
 * first asks the collections service for the collection, so an unknown collection fails before any
 * mapping is read or written. Each mapping row pairs one record id with one collection id, and the
 * add path skips ids already mapped, so it never stores a pair twice.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.CollectionManager;
using GALREVAN.SLibrary.Entities.Node;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Model
{
    /// <summary>
    /// Updates take this model, so an update request carries no Code; a code is given only at
    /// creation.
    /// </summary>
    public class CollectionUpdateRequestModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Adds Code to the updatable fields for new collections.
    /// </summary>
    public class CollectionCreateRequestModel : CollectionUpdateRequestModel
    {
        public string Code { get; set; }
    }

    public class CollectionQueryModel : KeywordQueryModel;
}

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model
{
    public class CollectionsMapNodesQueryModel : KeywordQueryModel;
}

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections
{
    public interface IBookCollectionsService
    {
        Task<List<CollectionEntity>> GetAllAsync(Guid applicationId);
        Task<Pagination<CollectionEntity>> FilterAsync(Guid applicationId, CollectionQueryModel query);
        Task<CollectionEntity> GetByIdAsync(Guid applicationId, Guid id);
        Task<CollectionEntity> CreateAsync(Guid applicationId, CollectionCreateRequestModel request, RequestUser actor);
        Task<CollectionEntity> UpdateAsync(Guid applicationId, Guid id, CollectionUpdateRequestModel request, RequestUser actor);
        Task DeleteAsync(Guid applicationId, Guid id, RequestUser actor);
    }

    public class BookCollectionsService(SLibraryDbContext db) : IBookCollectionsService
    {
        public const string NotFound = "CollectionNotFound";

        public Task<List<CollectionEntity>> GetAllAsync(Guid applicationId) =>
            db.Rows<CollectionEntity>(applicationId).OrderBy(x => x.Code).ToListAsync();

        /// <summary>
        /// The keyword is matched against Code, Name and Description, and both listings sort by
        /// Code.
        /// </summary>
        public Task<Pagination<CollectionEntity>> FilterAsync(Guid applicationId, CollectionQueryModel query) =>
            db.Rows<CollectionEntity>(applicationId).WhereKeyword(query?.Keyword, x => x.Code, x => x.Name, x => x.Description)
                .OrderBy(x => x.Code).ToPaginationAsync(query);

        public Task<CollectionEntity> GetByIdAsync(Guid applicationId, Guid id) =>
            db.FindOrThrowAsync<CollectionEntity>(applicationId, id, NotFound);

        public Task<CollectionEntity> CreateAsync(Guid applicationId, CollectionCreateRequestModel request, RequestUser actor) =>
            db.InsertAsync(applicationId, new CollectionEntity().Fill(request), actor.UserId);

        public async Task<CollectionEntity> UpdateAsync(Guid applicationId, Guid id, CollectionUpdateRequestModel request, RequestUser actor) =>
            await db.UpdateAsync((await GetByIdAsync(applicationId, id)).Fill(request), actor.UserId);

        /// <summary>Deletes the collection with its record mappings.</summary>
        public async Task DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            // The collection's mapping rows are marked for removal before the collection itself is
            // removed; this method makes no separate save for them.
            db.RemoveRange(await db.Rows<CollectionNodeMapEntity>(applicationId).Where(x => x.CollectionId == id).ToListAsync());
            await db.RemoveAsync<CollectionEntity>(applicationId, [id], NotFound);
        }
    }

    /// <summary>The controller is built with it; none of its actions call it yet.</summary>
    public class BookCollectionRecordFilterService;
}

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes
{
    public interface IBookCollectionsMapNodesService
    {
        Task<Pagination<FilenetRecordEntity>> GetNodesByCollectionAsync(Guid applicationId, Guid collectionId, CollectionsMapNodesQueryModel query);
        Task<int> AddNodesToCollectionAsync(Guid applicationId, Guid collectionId, List<Guid> nodeIds, RequestUser actor);
        Task<int> RemoveNodesFromCollectionAsync(Guid applicationId, Guid collectionId, List<Guid> nodeIds, RequestUser actor);
    }

    /// <summary>Which records stand in which collection; the counts answered are of rows added or removed.</summary>
    public class BookCollectionsMapNodesService(SLibraryDbContext db, IBookCollectionsService collections) : IBookCollectionsMapNodesService
    {
        public async Task<Pagination<FilenetRecordEntity>> GetNodesByCollectionAsync(Guid applicationId, Guid collectionId,
            CollectionsMapNodesQueryModel query)
        {
            // The mapped node ids stay an unexecuted query used inside the record query's
            // Contains, so only records in the collection are then filtered by Title or Author
            // keyword and paged.
            var mapped = (await Mappings(applicationId, collectionId)).Select(x => x.NodeId);
            return await db.Rows<FilenetRecordEntity>(applicationId).Where(x => mapped.Contains(x.Id))
                .WhereKeyword(query?.Keyword, x => x.Title, x => x.Author).OrderBy(x => x.Title).ToPaginationAsync(query);
        }

        public async Task<int> AddNodesToCollectionAsync(Guid applicationId, Guid collectionId, List<Guid> nodeIds, RequestUser actor)
        {
            // Existing mappings are read first so that ids already in the collection can be left
            // out below.
            var mapped = await (await Mappings(applicationId, collectionId)).Select(x => x.NodeId).ToListAsync();
            // Checks the requested ids against the application's records, with NodeNotFound as the
            // error code, before anything is added.
            await db.FindAllAsync<FilenetRecordEntity>(applicationId, nodeIds, "NodeNotFound");
            // Duplicates in the request and ids already mapped are dropped: for nodeIds [a, a, b]
            // with b already mapped, one row for a is added and 1 is returned.
            var added = nodeIds.Distinct().Except(mapped).Select(id => new CollectionNodeMapEntity
            {
                Id = Guid.NewGuid(), ApplicationId = applicationId, CollectionId = collectionId, NodeId = id
            }).ToList();
            db.AddRange(added);
            await db.SaveChangesAsync();
            return added.Count;
        }

        public async Task<int> RemoveNodesFromCollectionAsync(Guid applicationId, Guid collectionId, List<Guid> nodeIds, RequestUser actor)
        {
            // Only this collection's mappings whose NodeId was asked for are removed, and unmapped
            // ids are ignored: asking for [a, c] when only a is mapped removes one row and returns
            // 1.
            var removed = await (await Mappings(applicationId, collectionId)).Where(x => nodeIds.Contains(x.NodeId)).ToListAsync();
            db.RemoveRange(removed);
            await db.SaveChangesAsync();
            return removed.Count;
        }

        /// <summary>
        /// Looks the collection up through the collections service before any mapping is touched,
        /// then returns the query of its mapping rows without running it.
        /// </summary>
        private async Task<IQueryable<CollectionNodeMapEntity>> Mappings(Guid applicationId, Guid collectionId)
        {
            await collections.GetByIdAsync(applicationId, collectionId);
            return db.Rows<CollectionNodeMapEntity>(applicationId).Where(x => x.CollectionId == collectionId);
        }
    }
}
