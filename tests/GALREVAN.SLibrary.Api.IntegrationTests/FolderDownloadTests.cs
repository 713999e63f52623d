/*
 * Seeds folder trees straight into the database and downloads them as zip archives through a
 * KestrelApiFactory client. Node builds an entity and, for files, writes its content to a uniquely
 * named file under the test output folder. Seed stores a set of nodes in one SaveChanges call. The
 * tests check the archive's file name and layout, that same-named folders downloaded concurrently
 * stay apart, and the refusals for an unknown id and a '..' name.
 */
using System.IO.Compression;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class FolderDownloadTests(KestrelApiFactory factory) : IClassFixture<KestrelApiFactory>
{
    private NodeEntity Node(string name, NodeTypeEnum type, NodeEntity parent, string content = null)
    {
        var node = new NodeEntity
        {
            Id = Guid.NewGuid(), ApplicationId = factory.ApplicationId, Name = name, ParentId = parent?.Id, NodeTypeObj = type,
            FileMetadataObject = new() { FilePath = content == null ? null : $"test-files/{Guid.NewGuid():N}.txt" }
        };
        if (content != null)
        {
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "test-files"));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, node.FileMetadataObject.FilePath), content);
        }
        return node;
    }

    private async Task Seed(params NodeEntity[] nodes)
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        db.AddRange(nodes);
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task A_folder_downloads_as_a_zip_that_keeps_its_tree()
    {
        var root = Node("Hồ sơ", NodeTypeEnum.Folder, null);
        var sub = Node("Tài liệu", NodeTypeEnum.Folder, root);
        var subSub = Node("Lưu trữ", NodeTypeEnum.Folder, sub);
        await Seed(root, sub, subSub, Node("a.txt", NodeTypeEnum.File, root, "top"),
            Node("Ghi chú 1.txt", NodeTypeEnum.File, sub, "middle"), Node("c.txt", NodeTypeEnum.File, subSub, "bottom"));

        var response = await factory.Client().GetAsync($"/v1/folder/download/{root.Id}");
        // The expected name drops the diacritics and turns the space into a hyphen.
        Assert.Equal("Ho-so.zip", response.Content.Headers.ContentDisposition?.FileName);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        var entries = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        // The root's own files sit at the archive root. Subfolder names are hyphenated as in the
        // file name, while the file "Ghi chú 1.txt" loses its spaces altogether.
        Assert.Equal(new Dictionary<string, string>
        {
            ["a.txt"] = "top", ["Tai-lieu/Ghichu1.txt"] = "middle", ["Tai-lieu/Luu-tru/c.txt"] = "bottom"
        }, entries);
    }

    [Fact]
    public async Task Folders_of_one_name_download_at_once_apart()
    {
        var roots = Enumerable.Range(0, 20).Select(_ => Node("Chung", NodeTypeEnum.Folder, null)).ToArray();
        // Every root is named "Chung" but holds one file named after its own id, so any mixing
        // between archives shows up as a wrong entry.
        await Seed([.. roots, .. roots.Select(r => Node($"{r.Id}.txt", NodeTypeEnum.File, r, "x"))]);
        var client = factory.Client();
        var zips = await Task.WhenAll(roots.Select(r => client.GetStreamAsync($"/v1/folder/download/{r.Id}")));
        // Task.WhenAll keeps the input order, so each root is paired with its own download.
        Assert.All(roots.Zip(zips), x => Assert.Equal([$"{x.First.Id}.txt"], new ZipArchive(x.Second).Entries.Select(e => e.FullName)));
    }

    [Fact]
    public async Task Unknown_and_escaping_folders_are_refused()
    {
        var client = factory.Client();
        Assert.Equal("NodeNotFound", await client.GetAsync($"/v1/folder/download/{Guid.NewGuid()}").Refusal());
        var escaping = Node("..", NodeTypeEnum.Folder, null);
        await Seed(escaping);
        // A folder named ".." is refused by name rather than packed.
        Assert.Equal("InvalidNodeName", await client.GetAsync($"/v1/folder/download/{escaping.Id}").Refusal());
    }
}
