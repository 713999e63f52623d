using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Entities.Node
{
    /// <summary>A catalogue record; its Id is the node id that collections map and copies point to.</summary>
    public class FilenetRecordEntity : FilenetRecordRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid ApplicationId { get; set; }
        public Guid? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid? UpdatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}

namespace GALREVAN.SLibrary.Entities.CollectionManager
{
    public class CollectionEntity : CollectionCreateRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid? UpdatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>One record (node) in one collection.</summary>
    public class CollectionNodeMapEntity : ITenantEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CollectionId { get; set; }
        public Guid NodeId { get; set; }
        public Guid? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
