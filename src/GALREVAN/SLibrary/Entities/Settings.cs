/*
 * Defines the stored card template and password policy. Each one is its request model plus an Id,
 * the owning application id and audit info; card templates also carry a status.
 */
using GALREVAN.SLibrary.Business.CardTemplate.Models;
using GALREVAN.SLibrary.Business.SercurityServices.Model;

namespace GALREVAN.SLibrary.Entities.CardTemplate
{
    public class CardTemplateEntity : CardTemplateRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        /// <summary>
        /// UserCardExportService prints the title of the first template it finds with Published
        /// status, falling back to a fixed title when there is none.
        /// </summary>
        public CardTemplateStatus Status { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}

namespace GALREVAN.SLibrary.Entities.SercurityServices
{
    public class PasswordPolicyEntity : PasswordPolicyRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}
