// Stand-in for the outside servers MARS talks to, for runs and tests on this machine (it is not
// Baserow and not a file cloud). One ASP.NET Core program that does the real work:
// - the part of Baserow's REST API that Dorvilor.Baserow.BaserowSheets and
//   DORVILOR.License.BaserowKeySource call: fields of a table; rows listed page by page (size, page,
//   next) with filter__<field>__equal; a row created or updated; rows created, updated and deleted in
//   batches. Tables and fields come from schema.json beside this file, rows live in memory with ids.
//   The token is checked (Authorization: Token …); unknown tables and rows answer 404
//   ERROR_TABLE_DOES_NOT_EXIST / ERROR_ROW_DOES_NOT_EXIST. The licence key table starts empty.
// - a file folder over a local directory: GET of a file (404 when missing) and WebDAV PROPFIND
//   (multistatus with href, displayname, getcontentlength, resourcetype/collection). The path
//   /public.php/dav/files/<share>/<rest> is the file <files>/<share>/<rest>; any other path /<rest> is
//   <files>/<rest> (status files, for one).
// Start: dotnet run --project stubs/BaserowStub -- --urls http://127.0.0.1:5080 --token <token> --files <folder>
// (defaults: token "stub-token", folder ./files). Tests start it in-process through StubApp.Build.
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BaserowStub;

public static class StubApp
{
    private const int BatchLimit = 200;
    private const string DavPrefix = "public.php/dav/files/";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in as a WebApplication, not yet started; args as on the command line.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var token = app.Configuration["token"] ?? "stub-token";
        var files = Path.GetFullPath(app.Configuration["files"] ?? "files");
        var tables = LoadSchema();

        IResult Find(int id, Func<Table, IResult> answer)
        {
            if (!tables.TryGetValue(id, out var table))
                return Error(404, "ERROR_TABLE_DOES_NOT_EXIST", $"The table {id} does not exist.");
            lock (table) return answer(table);
        }

        var api = app.MapGroup("/api/database").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == "Token " + token
                ? await next(context)
                : Error(401, "ERROR_TOKEN_DOES_NOT_EXIST", "The token does not exist."));

        api.MapGet("/fields/table/{t:int}", (int t) => Find(t, table => Results.Ok(
            table.Fields.Select((name, i) => new { id = t * 1000 + i, name, order = i, type = "text", primary = i == 0 }).ToList())));

        api.MapGet("/rows/table/{t:int}", (int t, HttpRequest request) => Find(t, table =>
        {
            var query = request.Query;
            var size = int.TryParse(query["size"], out var s) ? Math.Clamp(s, 1, BatchLimit) : 100;
            var page = int.TryParse(query["page"], out var p) ? Math.Max(p, 1) : 1;
            var rows = table.Rows.AsEnumerable();
            foreach (var (key, value) in query)
            {
                if (!key.StartsWith("filter__", StringComparison.Ordinal) || !key.EndsWith("__equal", StringComparison.Ordinal)) continue;
                var field = key["filter__".Length..^"__equal".Length];
                if (!table.Fields.Contains(field))
                    return Error(400, "ERROR_FILTER_FIELD_NOT_FOUND", $"The field {field} was not found in the table.");
                rows = rows.Where(r => r.Values[field] == value.ToString());
            }
            var found = rows.ToList();
            var next = page * size < found.Count
                ? $"{request.Scheme}://{request.Host}{request.Path}?"
                  + string.Concat(query.Where(q => q.Key != "page").Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value.ToString())}&"))
                  + $"page={page + 1}"
                : null;
            return Results.Ok(new
            {
                count = found.Count,
                next,
                previous = (string?)null,
                results = found.Skip((page - 1) * size).Take(size).Select(table.Json).ToList(),
            });
        }));

        api.MapPost("/rows/table/{t:int}", (int t, JsonElement body) => Find(t, table => Results.Ok(table.Json(table.Add(body)))));

        api.MapPatch("/rows/table/{t:int}/{id:long}", (int t, long id, JsonElement body) => Find(t, table =>
            table.Rows.Find(r => r.Id == id) is { } row
                ? Results.Ok(table.Json(table.Set(row, body)))
                : Error(404, "ERROR_ROW_DOES_NOT_EXIST", $"The row {id} does not exist.")));

        api.MapPost("/rows/table/{t:int}/batch", (int t, JsonElement body) => Find(t, table =>
            Items(body, out var items) ?? Results.Ok(new { items = items.Select(i => table.Json(table.Add(i))).ToList() })));

        api.MapPatch("/rows/table/{t:int}/batch", (int t, JsonElement body) => Find(t, table =>
            Items(body, out var items) ?? Missing(table, items.Select(i => i.GetProperty("id").GetInt64()))
            ?? Results.Ok(new { items = items.Select(i => table.Json(table.Set(table.Rows.Find(r => r.Id == i.GetProperty("id").GetInt64())!, i))).ToList() })));

        api.MapPost("/rows/table/{t:int}/batch-delete", (int t, JsonElement body) => Find(t, table =>
        {
            if (Items(body, out var items) is { } bad) return bad;
            var ids = items.Select(i => i.GetInt64()).ToHashSet();
            if (Missing(table, ids) is { } missing) return missing;
            table.Rows.RemoveAll(r => ids.Contains(r.Id));
            return Results.NoContent();
        }));

        app.MapMethods("/{**path}", [HttpMethods.Get, "PROPFIND"], (HttpContext context, string? path) => Serve(context, files, path ?? ""));
        return app;
    }

    private static IResult Error(int status, string error, string detail) =>
        Results.Json(new { error, detail }, statusCode: status);

    /// <summary>The batch's items, or the error Baserow gives for a body without them or with too many.</summary>
    private static IResult? Items(JsonElement body, out List<JsonElement> items)
    {
        items = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList()
            : [];
        return items.Count is > 0 and <= BatchLimit
            ? null
            : Error(400, "ERROR_REQUEST_BODY_VALIDATION", $"items must hold 1 to {BatchLimit} entries.");
    }

    private static IResult? Missing(Table table, IEnumerable<long> ids)
    {
        var gone = ids.Where(id => !table.Rows.Exists(r => r.Id == id)).ToList();
        return gone.Count == 0 ? null : Error(404, "ERROR_ROW_DOES_NOT_EXIST", $"The rows {string.Join(", ", gone)} do not exist.");
    }

    private static IResult Serve(HttpContext context, string root, string path)
    {
        var full = Path.Combine(root, path.StartsWith(DavPrefix, StringComparison.Ordinal) ? path[DavPrefix.Length..] : path);
        if (HttpMethods.IsGet(context.Request.Method))
            return File.Exists(full) ? Results.File(full, ContentType(full)) : Results.NotFound();

        var dav = XNamespace.Get("DAV:");
        XElement Entry(string href, FileSystemInfo info) => new(dav + "response",
            new XElement(dav + "href", href),
            new XElement(dav + "propstat",
                new XElement(dav + "prop",
                    new XElement(dav + "displayname", info.Name),
                    info is FileInfo file ? new XElement(dav + "getcontentlength", file.Length) : null,
                    new XElement(dav + "resourcetype", info is DirectoryInfo ? new XElement(dav + "collection") : null)),
                new XElement(dav + "status", "HTTP/1.1 200 OK")));

        var href = context.Request.Path.ToUriComponent();
        var entries = new List<XElement>();
        if (Directory.Exists(full))
        {
            var folder = new DirectoryInfo(full);
            href = href.EndsWith('/') ? href : href + "/";
            entries.Add(Entry(href, folder));
            if (context.Request.Headers["Depth"] != "0")
                entries.AddRange(folder.EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal)
                    .Select(i => Entry(href + Uri.EscapeDataString(i.Name) + (i is DirectoryInfo ? "/" : ""), i)));
        }
        else if (File.Exists(full)) entries.Add(Entry(href, new FileInfo(full)));
        else return Results.NotFound();
        var xml = new XElement(dav + "multistatus", new XAttribute(XNamespace.Xmlns + "d", dav), entries);
        return Results.Content(xml.ToString(), "application/xml; charset=utf-8", Encoding.UTF8, 207);
    }

    /// <summary>JSON by its extension, an HTML page (as a share answers for a missing file) by its start, else binary.</summary>
    private static string ContentType(string file)
    {
        var head = new byte[64];
        using (var stream = File.OpenRead(file)) head = head[..stream.Read(head)];
        var text = Encoding.UTF8.GetString(head).TrimStart().ToLowerInvariant();
        return text.StartsWith("<!doctype html", StringComparison.Ordinal) || text.StartsWith("<html", StringComparison.Ordinal) ? "text/html"
            : file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json"
            : "application/octet-stream";
    }

    private static Dictionary<int, Table> LoadSchema()
    {
        using var stream = typeof(StubApp).Assembly.GetManifestResourceStream("schema.json")!;
        using var schema = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        return schema.RootElement.GetProperty("tables").EnumerateArray().ToDictionary(
            t => t.GetProperty("id").GetInt32(),
            t => new Table(t.GetProperty("fields").EnumerateArray().Select(f => f.GetString()!).ToArray()));
    }

    /// <summary>A table: its fields in order and its rows in table order.</summary>
    private sealed class Table(string[] fields)
    {
        public readonly string[] Fields = fields;
        public readonly List<Row> Rows = [];
        private long _nextId = 1;

        public Row Add(JsonElement values)
        {
            var row = new Row(_nextId++, Fields.ToDictionary(f => f, _ => ""));
            Rows.Add(row);
            return Set(row, values);
        }

        /// <summary>Sets the fields the body names; other keys are ignored, as Baserow does.</summary>
        public Row Set(Row row, JsonElement values)
        {
            foreach (var field in Fields)
                if (values.ValueKind == JsonValueKind.Object && values.TryGetProperty(field, out var v))
                    row.Values[field] = v.ValueKind switch
                    {
                        JsonValueKind.String => v.GetString()!,
                        JsonValueKind.Null => "",
                        _ => v.GetRawText(),
                    };
            return row;
        }

        public Dictionary<string, object> Json(Row row)
        {
            var json = new Dictionary<string, object> { ["id"] = row.Id };
            foreach (var field in Fields) json[field] = row.Values[field];
            return json;
        }
    }

    private sealed record Row(long Id, Dictionary<string, string> Values);
}
