/*
 * Saves uploaded form files under wwwroot in a folder named after the FileKind value, and removes
 * them again by the relative paths the save methods return. SaveFiles repeats SaveFile's steps for
 * each file. The delete methods add the same wwwroot prefix back to those paths.
 */
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Util.FileUtil;

public class FileManagement
{
    public static async Task<List<string>> SaveFiles(List<IFormFile> files, FileKind fileKind)
    {
        var fileUrls = new List<string>();

        foreach (var file in files)
        {
            // The Guid prefix keeps names unique, and Path.GetFileName drops any folders from the
            // client's name, so a file sent as "docs/cv.pdf" is stored as "{kind}/{guid}_cv.pdf".
            var relativePath = $"{fileKind}/" + Guid.NewGuid() +
                                    "_" +
                                    Path.GetFileName(file.FileName);

            var path = Path.Combine("wwwroot/", relativePath);

            // Ensure directory exists
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            }

            using var stream = new FileStream(path, FileMode.Create);
            await file.CopyToAsync(stream);

            // Paths are returned in input order without the wwwroot prefix.
            fileUrls.Add(relativePath);
        }

        return fileUrls;
    }

    public static async Task<string> SaveFile(IFormFile file, FileKind fileKind)
    {
        var relativePath = $"{fileKind}/" + Guid.NewGuid() +
                                    "_" +
                                    Path.GetFileName(file.FileName);

        var path = Path.Combine("wwwroot/", relativePath);

        // Ensure directory exists
        if (!Directory.Exists(Path.GetDirectoryName(path)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }

        await using var stream = new FileStream(path, FileMode.Create);
        await file.CopyToAsync(stream);

        return relativePath;
    }

    public static void DeleteFile(string url)
    {
        try
        {
            var fullPath = Path.Combine("wwwroot/", url);

            if (File.Exists(fullPath))
            {
                // The delete runs on the thread pool without being awaited, so the method returns
                // before the file is gone.
                Task.Run(() => File.Delete(fullPath));
            }
        }
        catch (Exception ex)
        {

        }
    }

    public static void DeleteFiles(List<string> urls)
    {
        urls.ForEach((e) =>
        {
            try
            {
                // A failure on one path is caught, so the remaining paths are still tried.
                File.Delete("wwwroot/" + e);
            }
            catch (Exception ex)
            {

            }
        });
    }
}
