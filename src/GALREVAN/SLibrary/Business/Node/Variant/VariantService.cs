/*
 * Keeps a library's physical copies: filtering, lookup by id or code, creation and deletion, and
 * making many copies of one record as a Hangfire background batch. Every single copy goes through
 * AddAsync, which refuses a blank or already used code and takes its title from the record or
 * serial-issue node it copies. A batch is checked and saved as a VariantBatchEntity first, then a
 * queued job calls RunBatchAsync. That job draws all its codes from a numbering pattern in one
 * step and creates the copies one by one through CreateAsync. The batch row records progress and
 * outcome, so GetBatchAsync can be polled while the job runs.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Node;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
    public enum VariantStatus
    {
        /// <summary>
        /// The only status from which ProcessLineItems lends a copy; ReturnAsync sets copies back
        /// to it.
        /// </summary>
        OnShelf,
        OnLoan,
        InTransit
    }

    /// <summary>One physical copy: its code (barcode and registration number) and the node it copies.</summary>
    public class VariantRequestModel
    {
        /// <summary>
        /// Checked only for blankness and uniqueness within the application; FindByCodeAsync and
        /// lending look copies up by it.
        /// </summary>
        public string Code { get; set; }
        /// <summary>The record, or for serial issues the "serial-issue" node, that this is a copy of.</summary>
        public Guid NodeId { get; set; }
        /// <summary>
        /// Stored on the new copy as its HomeLibraryId by AddAsync.
        /// </summary>
        public Guid? LibraryId { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Each filter left null is not applied; the ones that are set are combined with AND, together
    /// with the keyword matched against code or title.
    /// </summary>
    public class VariantQueryModel : KeywordQueryModel
    {
        public Guid? NodeId { get; set; }
        public Guid? LibraryId { get; set; }
        public VariantStatus? Status { get; set; }
    }

    public enum VariantBatchStatus
    {
        Pending,
        Running,
        Done,
        Failed
    }

    /// <summary>Copies of a record to be made in the background, numbered by a pattern.</summary>
    public class VariantBatchRequestModel
    {
        /// <summary>
        /// Looked up through records.GetByIdAsync before the batch is saved, and passed to
        /// CreateAsync for every copy.
        /// </summary>
        public Guid NodeId { get; set; }
        public Guid? LibraryId { get; set; }
        /// <summary>
        /// Must be at least 1, or StartBatchAsync refuses it with QuantityInvalid; it is also the
        /// number of codes taken from the pattern in one call.
        /// </summary>
        public int Quantity { get; set; }
        /// <summary>
        /// Checked to exist before the batch is saved; RunBatchAsync takes the codes from this
        /// pattern.
        /// </summary>
        public Guid NumberingPatternId { get; set; }
        public decimal Price { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.Node.Variant
{
    public interface IVariantService
    {
        Task<Pagination<VariantEntity>> FilterAsync(Guid applicationId, VariantQueryModel query);
        Task<VariantEntity> GetByIdAsync(Guid applicationId, Guid id);
        Task<VariantEntity> FindByCodeAsync(Guid applicationId, string code);
        Task<VariantEntity> CreateAsync(Guid applicationId, VariantRequestModel model, RequestUser actor);
        Task<VariantEntity> CreateForSerialIssuesAsync(Guid applicationId, VariantRequestModel model, RequestUser actor);
        Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor);
    }

    public class VariantService(SLibraryDbContext db, IFilenetRecordService records, INodeService nodes) : IVariantService
    {
        public const string NotFound = "VariantNotFound";

        /// <summary>
        /// Results are ordered by Code before paging, and the keyword may match either Code or
        /// Title.
        /// </summary>
        public Task<Pagination<VariantEntity>> FilterAsync(Guid applicationId, VariantQueryModel query) =>
            db.Rows<VariantEntity>(applicationId)
                .Where(x => (query.NodeId == null || x.NodeId == query.NodeId) && (query.LibraryId == null || x.LibraryId == query.LibraryId)
                            && (query.Status == null || x.Status == query.Status))
                .WhereKeyword(query.Keyword, x => x.Code, x => x.Title).OrderBy(x => x.Code).ToPaginationAsync(query);

        public Task<VariantEntity> GetByIdAsync(Guid applicationId, Guid id) => db.FindOrThrowAsync<VariantEntity>(applicationId, id, NotFound);

        /// <summary>
        /// Unlike a null result, a missing code throws an ArgumentException with the NotFound text,
        /// so callers such as ProcessLineItems get an exception rather than a null.
        /// </summary>
        public async Task<VariantEntity> FindByCodeAsync(Guid applicationId, string code) =>
            await db.Rows<VariantEntity>(applicationId).FirstOrDefaultAsync(x => x.Code == code) ?? throw new ArgumentException(NotFound);

        /// <summary>
        /// The record is fetched before AddAsync runs, and its Title becomes the copy's title.
        /// </summary>
        public async Task<VariantEntity> CreateAsync(Guid applicationId, VariantRequestModel model, RequestUser actor) =>
            await AddAsync(applicationId, model, (await records.GetByIdAsync(applicationId, model.NodeId)).Title, actor);

        public async Task<VariantEntity> CreateForSerialIssuesAsync(Guid applicationId, VariantRequestModel model, RequestUser actor)
        {
            // A missing node and a node of any other type are both refused with
            // SerialIssueNotFound, because issue?.Type is null when no node is found.
            var issue = await nodes.FindAsync(applicationId, model.NodeId);
            if (issue?.Type != "serial-issue") throw new ArgumentException("SerialIssueNotFound");
            return await AddAsync(applicationId, model, issue.Name, actor);
        }

        /// <summary>
        /// Removal and its not-found handling are left to RemoveAsync; true is returned whenever
        /// that completes without throwing.
        /// </summary>
        public async Task<bool> DeleteAsync(Guid applicationId, Guid[] ids, RequestUser actor)
        {
            await db.RemoveAsync<VariantEntity>(applicationId, ids, NotFound);
            return true;
        }

        /// <summary>
        /// Shared by both create paths. Code uniqueness is checked across all copies of the
        /// application, not per library, and a whitespace-only code counts as blank.
        /// </summary>
        private async Task<VariantEntity> AddAsync(Guid applicationId, VariantRequestModel model, string title, RequestUser actor)
        {
            if (string.IsNullOrWhiteSpace(model.Code) || await db.Rows<VariantEntity>(applicationId).AnyAsync(x => x.Code == model.Code))
                throw new ArgumentException("VariantCodeTaken");
            var variant = new VariantEntity { Title = title, HomeLibraryId = model.LibraryId }.Fill(model);
            return await db.InsertAsync(applicationId, variant, actor.UserId);
        }
    }

    public interface IVariantBatchService
    {
        Task<VariantBatchEntity> StartBatchAsync(Guid applicationId, VariantBatchRequestModel model, RequestUser actor);
        Task<VariantBatchEntity> GetBatchAsync(Guid applicationId, Guid batchId, RequestUser actor);

        /// <summary>The Hangfire job: makes the batch's copies, counting them as it goes.</summary>
        Task RunBatchAsync(Guid applicationId, Guid batchId, RequestUser actor);
    }

    public class VariantBatchService(
        SLibraryDbContext db, IVariantService variants, IFilenetRecordService records, INumberingPatternService patterns,
        IBackgroundJobClient jobs) : IVariantBatchService
    {
        /// <summary>
        /// Every check comes before any write: the record and the pattern must be found and
        /// Quantity must be at least 1, so a refused request leaves no batch and queues no job. The
        /// batch is inserted before Enqueue so the job can load it by its Id, and the caller gets
        /// the saved batch back at once while the copies are made later.
        /// </summary>
        public async Task<VariantBatchEntity> StartBatchAsync(Guid applicationId, VariantBatchRequestModel model, RequestUser actor)
        {
            await records.GetByIdAsync(applicationId, model.NodeId);
            await patterns.GetByIdAsync(applicationId, model.NumberingPatternId, default);
            if (model.Quantity < 1) throw new ArgumentException("QuantityInvalid");
            var batch = await db.InsertAsync(applicationId, new VariantBatchEntity().Fill(model), actor.UserId);
            // Hangfire stores the call with its arguments, actor included, and resolves
            // IVariantBatchService when the job runs, so RunBatchAsync executes outside this
            // request.
            jobs.Enqueue<IVariantBatchService>(service => service.RunBatchAsync(applicationId, batch.Id, actor));
            return batch;
        }

        public Task<VariantBatchEntity> GetBatchAsync(Guid applicationId, Guid batchId, RequestUser actor) =>
            db.FindOrThrowAsync<VariantBatchEntity>(applicationId, batchId, "VariantBatchNotFound");

        /// <summary>
        /// Running is saved before any code is taken, so a poll can see that the job has started.
        /// All Quantity codes are reserved from the pattern in one call before the first copy is
        /// made. Created is incremented and saved after each copy: with Quantity 5, if the third
        /// CreateAsync throws VariantCodeTaken, the batch ends as Failed with Created 2 and that
        /// message.
        /// </summary>
        public async Task RunBatchAsync(Guid applicationId, Guid batchId, RequestUser actor)
        {
            var batch = await GetBatchAsync(applicationId, batchId, actor);
            batch.Status = VariantBatchStatus.Running;
            await db.SaveChangesAsync();
            try
            {
                foreach (var code in await patterns.TakeCodesAsync(applicationId, batch.NumberingPatternId, batch.Quantity, default))
                {
                    await variants.CreateAsync(applicationId,
                        new VariantRequestModel { Code = code, NodeId = batch.NodeId, LibraryId = batch.LibraryId, Price = batch.Price }, actor);
                    batch.Created++;
                    await db.SaveChangesAsync();
                }
                batch.Status = VariantBatchStatus.Done;
            }
            catch (ArgumentException ex)
            {
                batch.Status = VariantBatchStatus.Failed;
                batch.Message = ex.Message;
            }
            await db.SaveChangesAsync();
        }
    }
}
