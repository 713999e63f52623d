/*
 * Supplies a reusable base for listing, filtering, reading and writing one kind of catalogue
 * entity scoped to an application. Every query starts from Db.Rows for the application id, and
 * lists are ordered newest first by Audit.CreatedAt. Keyword filtering searches the string fields
 * passed to the constructor. Writes hand the acting user's id to the context's insert and update
 * helpers. Lookups and deletes report the constructor's notFound key when a row is missing.
 */
using System.Linq.Expressions;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business;

/// <summary>
/// A paging request with an optional free-text keyword, which FilterAsync matches against the
/// configured keyword fields.
/// </summary>
public class KeywordQueryModel : PaginationRequest
{
    public string Keyword { get; set; }
}

/// <summary>The six calls (all, filter, get, create, update, delete) of a catalogue of one kind of row.</summary>
public interface ITenantCrudService<TEntity, in TModel, in TQuery>
{
    Task<List<TEntity>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken);
    Task<Pagination<TEntity>> FilterAsync(Guid applicationId, TQuery query, CancellationToken cancellationToken);
    Task<TEntity> GetByIdAsync(Guid applicationId, Guid id, CancellationToken cancellationToken);
    Task<TEntity> CreateAsync(Guid applicationId, TModel model, RequestUser actor, CancellationToken cancellationToken);
    Task<TEntity> UpdateAsync(Guid applicationId, Guid id, TModel model, RequestUser actor, CancellationToken cancellationToken);
    Task DeleteAsync(Guid applicationId, Guid id, RequestUser actor, CancellationToken cancellationToken);
}

/// <summary>The six calls of a catalogue whose writes record the actor; newest first.</summary>
public abstract class TenantCrudService<TEntity, TModel, TQuery>(
    SLibraryDbContext db, string notFound, params Expression<Func<TEntity, string>>[] keywordFields)
    : ITenantCrudService<TEntity, TModel, TQuery>
    where TEntity : class, TModel, ITenantEntity, IAuditedEntity, new()
    where TQuery : KeywordQueryModel
{
    protected SLibraryDbContext Db { get; } = db;

    public Task<List<TEntity>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken) =>
        Db.Rows<TEntity>(applicationId).OrderByDescending(x => x.Audit.CreatedAt).ToListAsync(cancellationToken);

    /// <summary>
    /// query?.Keyword lets a null query reach WhereKeyword as a null keyword instead of throwing
    /// here; the same query object supplies the page settings.
    /// </summary>
    public Task<Pagination<TEntity>> FilterAsync(Guid applicationId, TQuery query, CancellationToken cancellationToken) =>
        Db.Rows<TEntity>(applicationId).WhereKeyword(query?.Keyword, keywordFields)
            .OrderByDescending(x => x.Audit.CreatedAt).ToPaginationAsync(query);

    public Task<TEntity> GetByIdAsync(Guid applicationId, Guid id, CancellationToken cancellationToken) =>
        Db.FindOrThrowAsync<TEntity>(applicationId, id, notFound, cancellationToken);

    /// <summary>
    /// The new() constraint allows a blank entity to be created, and the TEntity : TModel
    /// constraint lets it be filled from the model before insertion with the actor's id.
    /// </summary>
    public Task<TEntity> CreateAsync(Guid applicationId, TModel model, RequestUser actor, CancellationToken cancellationToken) =>
        Db.InsertAsync(applicationId, new TEntity().Fill(model), actor.UserId, cancellationToken);

    /// <summary>
    /// The row is loaded through GetByIdAsync first, so an unknown id fails with notFound before
    /// anything is changed; the loaded row is then filled from the model and saved with the actor's
    /// id.
    /// </summary>
    public async Task<TEntity> UpdateAsync(Guid applicationId, Guid id, TModel model, RequestUser actor,
        CancellationToken cancellationToken) =>
        await Db.UpdateAsync((await GetByIdAsync(applicationId, id, cancellationToken)).Fill(model), actor.UserId, cancellationToken);

    /// <summary>
    /// Removal is limited to this application's rows, and the id is passed as a one-element list
    /// with the same notFound key used by GetByIdAsync.
    /// </summary>
    public Task DeleteAsync(Guid applicationId, Guid id, RequestUser actor, CancellationToken cancellationToken) =>
        Db.RemoveAsync<TEntity>(applicationId, [id], notFound, cancellationToken);
}
