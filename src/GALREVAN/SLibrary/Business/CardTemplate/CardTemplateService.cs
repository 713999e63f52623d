/*
 * Keeps card templates per application and moves them between Draft, Published and Archived.
 * SaveAsync inserts when no id is given and otherwise updates the stored template, refusing
 * archived ones. The three status operations all go through MoveAsync, which loads the template,
 * checks its current status against the states the move may start from, and writes the new status.
 * PublishAsync first turns every currently published template back to Draft and only then moves
 * the target.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.CardTemplate.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.CardTemplate;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.CardTemplate.Models
{
    public enum CardTemplateStatus
    {
        Draft,
        Published,
        Archived
    }

    public class CardTemplateRequestModel
    {
        public string Name { get; set; }
        /// <summary>The title printed on the card.</summary>
        public string Title { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.CardTemplate
{
    public interface ICardTemplateService
    {
        Task<List<CardTemplateEntity>> ListAsync(Guid applicationId);
        Task<CardTemplateEntity> GetByIdAsync(Guid applicationId, Guid templateId);
        Task<CardTemplateEntity> SaveAsync(Guid applicationId, Guid? templateId, CardTemplateRequestModel model, RequestUser actor);
        Task<CardTemplateEntity> PublishAsync(Guid applicationId, Guid templateId);
        Task<CardTemplateEntity> UnpublishAsync(Guid applicationId, Guid templateId);
        Task<CardTemplateEntity> ArchiveAsync(Guid applicationId, Guid templateId);
    }

    /// <summary>
    /// Templates go Draft, Published, Archived; the application has one published template at most,
    /// and an archived one is no longer saved or published.
    /// </summary>
    public class CardTemplateService(SLibraryDbContext db) : ICardTemplateService
    {
        /// <summary>
        /// This refusal code is used for saving an archived template and also for publishing from
        /// any status other than Draft or archiving an already archived template.
        /// </summary>
        private const string Archived = "CardTemplateArchived";

        public Task<List<CardTemplateEntity>> ListAsync(Guid applicationId) =>
            db.Rows<CardTemplateEntity>(applicationId).OrderBy(x => x.Name).ToListAsync();

        public Task<CardTemplateEntity> GetByIdAsync(Guid applicationId, Guid templateId) =>
            db.FindOrThrowAsync<CardTemplateEntity>(applicationId, templateId, "CardTemplateNotFound");

        public async Task<CardTemplateEntity> SaveAsync(Guid applicationId, Guid? templateId, CardTemplateRequestModel model, RequestUser actor)
        {
            // A null id means a new template, stamped with the actor's user id; an existing id is
            // looked up and fails with CardTemplateNotFound when absent.
            if (templateId == null)
                return await db.InsertAsync(applicationId, new CardTemplateEntity().Fill(model), actor.UserId);
            var template = await GetByIdAsync(applicationId, templateId.Value);
            // Archived templates are refused with an ArgumentException before anything is written;
            // Draft and Published ones are filled and updated.
            return template.Status == CardTemplateStatus.Archived
                ? throw new ArgumentException(Archived) : await db.UpdateAsync(template.Fill(model), actor.UserId);
        }

        public async Task<CardTemplateEntity> PublishAsync(Guid applicationId, Guid templateId)
        {
            // Every template that is now published is set to Draft before the target is moved, and
            // this loop makes no save of its own.
            foreach (var published in await db.Rows<CardTemplateEntity>(applicationId)
                         .Where(x => x.Status == CardTemplateStatus.Published).ToListAsync())
                published.Status = CardTemplateStatus.Draft;
            // Only a Draft template can be published; from any other status the call throws with
            // the Archived code.
            return await MoveAsync(applicationId, templateId, CardTemplateStatus.Published, Archived, CardTemplateStatus.Draft);
        }

        /// <summary>
        /// Only a Published template can be unpublished, and it goes back to Draft.
        /// </summary>
        public Task<CardTemplateEntity> UnpublishAsync(Guid applicationId, Guid templateId) =>
            MoveAsync(applicationId, templateId, CardTemplateStatus.Draft, "CardTemplateNotPublished", CardTemplateStatus.Published);

        /// <summary>
        /// Draft and Published templates can be archived; an archived one matches neither, so
        /// archiving it again throws.
        /// </summary>
        public Task<CardTemplateEntity> ArchiveAsync(Guid applicationId, Guid templateId) =>
            MoveAsync(applicationId, templateId, CardTemplateStatus.Archived, Archived, CardTemplateStatus.Draft, CardTemplateStatus.Published);

        /// <summary>Moves the template to a status, when its status is one of those the move starts from.</summary>
        private async Task<CardTemplateEntity> MoveAsync(Guid applicationId, Guid templateId, CardTemplateStatus to, string refusal,
            params CardTemplateStatus[] from)
        {
            var template = await GetByIdAsync(applicationId, templateId);
            // Example: ArchiveAsync passes from = {Draft, Published}, and a template already
            // Archived is not in it, so the ArgumentException carries the refusal code and the
            // status is not changed.
            if (!from.Contains(template.Status)) throw new ArgumentException(refusal);
            template.Status = to;
            return await db.UpdateAsync(template);
        }
    }
}
