// Stand-in for the maker's file-management service (GALREVAN.FileManagementService), which cannot be
// had: only the members this program calls, written from their callers.
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Models
{
    /// <summary>A keyword search over files and records, paged.</summary>
    public class FileSearchQueryModel : PaginationRequest
    {
        public string Keyword { get; set; }
    }
}
