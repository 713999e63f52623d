/*
 * Plain create, read, update, delete and paged keyword search for an application's circulation
 * policies. Updates load the stored policy first, so an unknown id fails with the NotFound code
 * before anything is written.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.CirculationPolicy.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.CirculationPolicy;

namespace GALREVAN.SLibrary.Business.CirculationPolicy;

public interface ICirculationPolicyService
{
    Task<Pagination<CirculationPolicyEntity>> ListAsync(Guid applicationId, CirculationPolicyQueryModel query);
    Task<CirculationPolicyEntity> GetByIdAsync(Guid applicationId, Guid id);
    Task<CirculationPolicyEntity> CreateAsync(Guid applicationId, CirculationPolicyRequestModel model);
    Task<CirculationPolicyEntity> UpdateAsync(Guid applicationId, Guid id, CirculationPolicyRequestModel model);
    Task DeleteAsync(Guid applicationId, Guid id);
}

public class CirculationPolicyService(SLibraryDbContext db) : ICirculationPolicyService
{
    /// <summary>
    /// The same error code is passed to both the lookup and the delete.
    /// </summary>
    public const string NotFound = "CirculationPolicyNotFound";

    /// <summary>
    /// A null query is tolerated for the keyword, which is matched against Name only, and results
    /// are ordered by Name.
    /// </summary>
    public Task<Pagination<CirculationPolicyEntity>> ListAsync(Guid applicationId, CirculationPolicyQueryModel query) =>
        db.Rows<CirculationPolicyEntity>(applicationId).WhereKeyword(query?.Keyword, x => x.Name)
            .OrderBy(x => x.Name).ToPaginationAsync(query);

    public Task<CirculationPolicyEntity> GetByIdAsync(Guid applicationId, Guid id) =>
        db.FindOrThrowAsync<CirculationPolicyEntity>(applicationId, id, NotFound);

    public Task<CirculationPolicyEntity> CreateAsync(Guid applicationId, CirculationPolicyRequestModel model) =>
        db.InsertAsync(applicationId, new CirculationPolicyEntity().Fill(model));

    public async Task<CirculationPolicyEntity> UpdateAsync(Guid applicationId, Guid id, CirculationPolicyRequestModel model) =>
        await db.UpdateAsync((await GetByIdAsync(applicationId, id)).Fill(model));

    /// <summary>
    /// Wraps the single id in an array for RemoveAsync and reports a missing policy under the same
    /// code as the lookup.
    /// </summary>
    public Task DeleteAsync(Guid applicationId, Guid id) => db.RemoveAsync<CirculationPolicyEntity>(applicationId, [id], NotFound);
}
