/*
 * Builds the list of installers in a shared WebDAV folder. LoadAsync walks the share breadth-first
 * from its root and calls ListFolderAsync for each folder. ListFolderAsync sends a PROPFIND with
 * depth 1 and returns that folder's direct entries. Subfolders are queued, and .exe and .msi files
 * are collected with their folder path. The walk is bounded by depth and by the number of folders
 * listed, and the result is sorted by folder and then by name.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace MARS.Services;
/// <summary>
/// Каталог установщиков в общей папке: общий для окна «Обновления» и поиска в запуске (Ctrl+K).
/// </summary>
public static class ShareCatalog
{
    private static string Host => Environment.GetEnvironmentVariable("MARS_FILES_HOST") ?? "https://files.example";
    private const string ShareRoot = "/public.php/dav/files/d/";
    private const int MaxDepth = 3;
    private const int MaxFolders = 40;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string[] InstallerExtensions = [".exe", ".msi"];

    public sealed record ShareFile(string Name, string Url, long Size, string Folder)
    {
        /// <summary>
        /// Example: Folder "Tools / Net" and Name "setup.exe" give "Tools / Net / setup.exe"; files
        /// at the root show only their name.
        /// </summary>
        public string Title => Folder.Length == 0 ? Name : Folder + " / " + Name;
        public string DisplayTitle => $"{Title}  ({SizeMb} МБ)";
        /// <summary>
        /// Converts bytes to mebibytes with one decimal: 1572864 bytes gives 1.5.
        /// </summary>
        public double SizeMb => Math.Round(Size / 1048576.0, 1);
    }

    public static async Task<List<ShareFile>> LoadAsync(CancellationToken ct = default)
    {
        var result = new List<ShareFile>();
        var queue = new Queue<(string Path, string Folder, int Depth)>();
        // The root has depth 1, so with MaxDepth 3 the root and two levels of subfolders are
        // listed, and anything deeper is ignored.
        queue.Enqueue((ShareRoot, "", 1));
        // Hrefs are compared ignoring case, so a folder reached twice is listed only once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ShareRoot };
        var folders = 0;

        // At most MaxFolders folders are listed; anything still queued after that is dropped
        // without an error.
        while (queue.Count > 0 && folders < MaxFolders)
        {
            var (path, folder, depth) = queue.Dequeue();
            folders++;
            foreach (var (href, name, size, isFolder) in await ListFolderAsync(path, ct))
            {
                if (isFolder)
                {
                    if (depth < MaxDepth && visited.Add(href))
                    {
                        var sub = folder.Length == 0 ? name : folder + " / " + name;
                        queue.Enqueue((href, sub, depth + 1));
                    }
                }
                else if (InstallerExtensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new ShareFile(name, Host + href, size, folder));
            }
        }

        return result
            .OrderBy(f => f.Folder, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static async Task<List<(string Href, string Name, long Size, bool IsFolder)>> ListFolderAsync(
        string path, CancellationToken ct)
    {
        var items = new List<(string, string, long, bool)>();
        try
        {
            // Depth 1 limits the answer to the folder and its direct children, each with a name, a
            // size and a type.
            using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), Host + path);
            req.Headers.Add("Depth", "1");
            req.Content = new StringContent(
                """
                <?xml version="1.0"?>
                <d:propfind xmlns:d="DAV:">
                  <d:prop>
                    <d:displayname/>
                    <d:getcontentlength/>
                    <d:resourcetype/>
                  </d:prop>
                </d:propfind>
                """,
                Encoding.UTF8,
                "application/xml");
            using var resp = await Http.SendAsync(req, ct);
            // A non-success status returns an empty list without throwing, even for the root.
            if (!resp.IsSuccessStatusCode) return items;
            var doc = XDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var d = (XNamespace)"DAV:";
            foreach (var response in doc.Descendants(d + "response"))
            {
                var href = response.Element(d + "href")?.Value ?? "";
                // A depth-1 listing includes the folder itself, which is skipped by comparing
                // hrefs without trailing slashes.
                if (href.Length == 0 || string.Equals(href.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    continue;
                var propstat = response.Descendants(d + "prop").FirstOrDefault(p => p.Element(d + "displayname") != null);
                if (propstat == null) continue;
                var name = propstat.Element(d + "displayname")?.Value ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                var isFolder = propstat.Element(d + "resourcetype")?.Element(d + "collection") != null;
                // A missing or unparsable length leaves the size at 0, as it is for folders.
                long.TryParse(propstat.Element(d + "getcontentlength")?.Value, out var size);
                items.Add((href, name, size, isFolder));
            }
        }
        catch when (!ct.IsCancellationRequested && path != ShareRoot)
        {
            // вложенная папка недоступна — пропускаем; отмена и недоступный корень доходят до вызывающего
        }

        return items;
    }
}
