// Stand-in for the maker's file-management service (GALREVAN.FileManagementService), which cannot be
// had: only the members this program calls, written from their callers. Its nodes are rows of the
// program's one database; stored files are read from local disk.
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        Undefined,
        Folder,
        File
    }
}

namespace GALREVAN.FileManagementService.Entities
{
    public class FileMetadata
    {
        public string FilePath { get; set; }
    }

    /// <summary>A folder, file or other item (Type names its kind, such as "serial-issue") in a tree.</summary>
    public class NodeEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public Guid? ParentId { get; set; }
        public string Type { get; set; }
        public NodeTypeEnum NodeTypeObj { get; set; }
        public Guid? RelatedFileId { get; set; }
        public FileMetadata FileMetadataObject { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class FileEntity
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Type { get; set; }
        public NodeTypeEnum NodeTypeObj { get; set; }
        public FileMetadata FileMetadataObject { get; set; }
        public string FileUrl { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class FileSearchQueryModel : PaginationRequest
    {
        public string Keyword { get; set; }
    }

    public class NodeQueryModel : PaginationRequest
    {
        public Guid ApplicationId { get; set; }
        public string Type { get; set; }
        public List<string> Types { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeService
    {
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id);

        Task<List<NodeEntity>> GetDescendants(Guid applicationId, Guid id);

        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);

        Task<NodeEntity> CreateAsync(Guid applicationId, NodeEntity node);
    }

    public class NodeService(DbContext db) : INodeService
    {
        private IQueryable<NodeEntity> Nodes(Guid applicationId) => db.Set<NodeEntity>().Where(x => x.ApplicationId == applicationId);

        public Task<NodeEntity> FindAsync(Guid applicationId, Guid id) => Nodes(applicationId).FirstOrDefaultAsync(x => x.Id == id);

        public async Task<List<NodeEntity>> GetDescendants(Guid applicationId, Guid id)
        {
            var result = new List<NodeEntity>();
            for (var parents = new List<Guid?> { id }; parents.Count > 0;)
            {
                var level = await Nodes(applicationId).Where(x => parents.Contains(x.ParentId)).ToListAsync();
                result.AddRange(level);
                parents = level.Select(x => (Guid?)x.Id).ToList();
            }
            return result;
        }

        public Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query) =>
            Nodes(applicationId).Where(x => query.Type == null || x.Type == query.Type)
                .OrderByDescending(x => x.CreatedAt).ToPaginationAsync(query);

        public async Task<NodeEntity> CreateAsync(Guid applicationId, NodeEntity node)
        {
            (node.Id, node.ApplicationId, node.CreatedAt) = (Guid.NewGuid(), applicationId, DateTime.UtcNow);
            db.Add(node);
            await db.SaveChangesAsync();
            return node;
        }
    }
}

namespace GALREVAN.FileManagementService.StorageProviders.Business
{
    public interface IStorageProvider
    {
        Task<Stream> GetFileContentStreamAsync(FileEntity file);
    }

    /// <summary>Files on local disk, their FileUrl taken under the program's base directory.</summary>
    public class LocalStorageProvider : IStorageProvider
    {
        public async Task<Stream> GetFileContentStreamAsync(FileEntity file) =>
            new MemoryStream(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, file.FileUrl)));
    }
}
