/*
 * Serves a GET endpoint that packs a library folder and all its descendants into a zip download.
 * The handler finds the folder node and builds a copy of its tree under a unique temp directory
 * through CreateChildFolderAndFile, which recurses once per subfolder. It then zips that directory
 * to a sibling archive, reads the archive into memory and deletes both before returning the bytes.
 * Every name taken from a node goes through CombineWithinBase, so each path that is written stays
 * under its intended directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.AdminApis.Controllers
{
    [Route("v{api-version:apiVersion}/folder/download")]
    [ApiController]
    public class DownloadLibraryFolderController : ApiControllerBase
    {
        private readonly IStorageProvider _storageProvider;
        private readonly INodeService _nodeService;
        private readonly IWebHostEnvironment _environment;
        public DownloadLibraryFolderController(IStorageProvider storageProvider, INodeService nodeService,
            IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger, IWebHostEnvironment environment) : base(httpRequestHelper, logger)
        {
            _storageProvider = storageProvider;
            _nodeService = nodeService;
            _environment = environment;
        }
        #region API
        // Down folder
        [HttpGet("{id}")]
        public async Task<IActionResult> DownloadFolderAsync(Guid id)
        {
            return await ExecuteFunction(async (user, applicationId) =>
            {
                // An application id sent with the request is used if present; otherwise the
                // caller's own application is used for both the node lookup and the descendant
                // query.
                var appId = applicationId ?? user.ApplicationId;
                var node = await _nodeService.FindAsync(appId, id);
                if (node == null)
                {
                    throw new ArgumentException("NodeNotFound");
                }
                // The cleaned name, e.g. "Hồ sơ" as "Ho-so", names the download "Ho-so.zip" and,
                // with a unique suffix, the temp directory of this request alone.
                var existName = Utils.RemoveVietnameseSign(node.Name).Replace(" ", "-");
                var tempDir = CombineWithinBase(Path.GetTempPath(), existName) + "-" + Guid.NewGuid();
                Directory.CreateDirectory(tempDir);
                // The archive sits beside tempDir, not inside it, so CreateFromDirectory does not
                // pack its own output.
                var tempArchive = tempDir + ".zip";
                try
                {
                    // Get all descendants nodes
                    var nodes = await _nodeService.GetDescendants(appId, id);
                    // With no descendants the directory stays empty and the client still gets a
                    // valid, empty zip.
                    if (nodes != null && nodes.Any())
                    {
                        // Undefined nodes are treated as folders; nodes of any other type than
                        // these three are skipped.
                        var rootFolders = nodes.Where(x => x.NodeTypeObj == NodeTypeEnum.Folder || x.NodeTypeObj == NodeTypeEnum.Undefined);
                        var files = nodes.Where(x => x.NodeTypeObj == NodeTypeEnum.File);
                        await CreateChildFolderAndFile(tempDir, id, rootFolders, files);
                    }
                    // Tạo file zip
                    ZipFile.CreateFromDirectory(tempDir, tempArchive);

                    // Trả file zip về client
                    using var stream = new MemoryStream();
                    // The whole archive is buffered so the temp files can be deleted before the
                    // response is built; a large folder costs its full zipped size in memory.
                    using (var fileStream = new FileStream(tempArchive, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.Position = 0;
                        fileStream.CopyTo(stream);
                    }
                    // Clean up
                    System.IO.File.Delete(tempArchive);
                    Directory.Delete(tempDir, true);
                    // Exposing Content-Disposition lets cross-origin browser scripts read the
                    // download file name.
                    Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                    return File(stream.ToArray(), "application/octet-stream", existName + ".zip");
                }
                catch (Exception ex)
                {
                    // File.Delete does not throw when the archive was never created, and tempDir
                    // exists because it is created before the try.
                    System.IO.File.Delete(tempArchive);
                    Directory.Delete(tempDir, true);
                    _logger.LogError("Download folder failed: " + ex);
                    // On failure the error is logged and thrown on, so the client gets an error.
                    throw;
                }
            });
        }
        /// <summary>
        /// Because each recursive call gets the files minus those of the folder just filled, its
        /// first loop finds nothing, so only the top-level call reads files from disk under
        /// AppContext.BaseDirectory; every deeper file comes from the storage provider. Names that
        /// clean to the same value merge: FileMode.Create overwrites the earlier file, and
        /// CreateDirectory on an existing directory does nothing.
        /// </summary>
        private async Task CreateChildFolderAndFile(string rootPath, Guid idRoot, IEnumerable<GALREVAN.FileManagementService.Entities.NodeEntity> folders,IEnumerable<GALREVAN.FileManagementService.Entities.NodeEntity> files)
        {
            var childFolders = folders.Where(x => x.ParentId == idRoot);
            var childFiles = files.Where(x => x.ParentId == idRoot);
            foreach (var childFile in childFiles)
            {
                // Top-level file names lose their signs and have spaces turned into hyphens, while
                // files in subfolders have special characters stripped and skip the
                // space-to-hyphen step.
                using var destinationStream = new FileStream(CombineWithinBase(rootPath, Utils.RemoveVietnameseSign(childFile.Name).Replace(" ", "-")), FileMode.Create, FileAccess.Write);
                using (var fileStream = new FileStream(Path.Combine(AppContext.BaseDirectory, childFile.FileMetadataObject.FilePath), FileMode.Open, FileAccess.Read))
                {
                    await fileStream.CopyToAsync(destinationStream);
                }
            }
            if (childFolders.Any())
            {
                foreach (var folder in childFolders)
                {
                    var childDir = CombineWithinBase(rootPath, Utils.RemoveVietnameseSign(folder.Name).Replace(" ", "-"));
                    Directory.CreateDirectory(childDir);
                    var childFilesByFolder = files.Where(x => x.ParentId == folder.Id);
                    foreach (var child in childFilesByFolder)
                    {
                        using var destinationStream = new FileStream(CombineWithinBase(childDir, Utils.RemoveVietnameseSign(Utils.RemoveSpecialCharacters(child.Name))), FileMode.Create, FileAccess.Write);
                        // The node is first mapped to a FileEntity because the storage provider
                        // reads files, not nodes.
                        using var content =await _storageProvider.GetFileContentStreamAsync(this.ConvertNodeToFile(child));
                        await content.CopyToAsync(destinationStream);
                    }
                    // The recursive call fills childDir, so deeper levels land inside this folder;
                    // it is given the files without folder's own, which were written just above.
                    await CreateChildFolderAndFile(childDir, folder.Id, folders, files.Where(x => x.ParentId != folder.Id));
                }
            }
        }
        /// <summary>
        /// Resolves name against basePath and rejects any result that is not strictly under it. For
        /// example, base "/tmp" with name "a" gives "/tmp/a", which starts with "/tmp/" and passes;
        /// name "../etc" resolves to "/etc" and throws InvalidNodeName. The separator is added to
        /// the prefix so that a sibling such as "/tmpx" does not match "/tmp".
        /// </summary>
        private static string CombineWithinBase(string basePath, string name)
        {
            var baseFull = Path.GetFullPath(basePath);
            var fullPath = Path.GetFullPath(Path.Combine(baseFull, name));
            var prefix = baseFull.EndsWith(Path.DirectorySeparatorChar) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new ArgumentException("InvalidNodeName");
            }
            return fullPath;
        }
        // Hàm chuyển NodeEntity thành FileEntity
        private GALREVAN.FileManagementService.Entities.FileEntity ConvertNodeToFile(GALREVAN.FileManagementService.Entities.NodeEntity nodeEntity)
        {
            var result = AutoMapperUtils.AutoMap<GALREVAN.FileManagementService.Entities.NodeEntity, GALREVAN.FileManagementService.Entities.FileEntity>(nodeEntity);
            result.Type = nodeEntity.Type;
            result.NodeTypeObj = NodeTypeEnum.File;
            // The storage file is found by the node's RelatedFileId, not by the node's own Id.
            result.Id = nodeEntity.RelatedFileId ?? Guid.Empty;
            result.FileMetadataObject = nodeEntity.FileMetadataObject;
            result.ParentId = nodeEntity.ParentId;
            result.FileUrl = nodeEntity.FileMetadataObject.FilePath;
            return result;
        }
        #endregion
    }
}
