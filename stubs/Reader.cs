// Stand-in for the text reading behind the hosted document-analysis and image-read services:
// the document is read by Debian's tesseract-ocr, PDF pages first made images by pdftoppm
// (poppler-utils). The reads run in the background, as operations whose state is polled.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

/// <summary>One recognised line: its text and its box on the page.</summary>
public record Line(string Text, int Left, int Top, int Right, int Bottom);

public static class Reader
{
    private static readonly ConcurrentDictionary<string, JsonObject> Operations = new();

    /// <summary>
    /// Maps the analyze call at <paramref name="analyze"/>, which takes the document that
    /// <paramref name="document"/> finds in the request (null: none) and answers 202 with an
    /// Operation-Location under <paramref name="results"/>, and the poll there.
    /// </summary>
    public static void Map(WebApplication app, string key, string analyze, string results,
        Func<HttpContext, Task<Func<Task<byte[]>>?>> document, Func<List<List<Line>>, JsonObject> result)
    {
        app.MapPost(analyze, async (HttpContext context) =>
        {
            if (!HasKey(context.Request, key)) return Results.Unauthorized();
            if (await document(context) is not { } read)
            {
                return Results.BadRequest(new { error = new { code = "InvalidRequest", message = "The request holds no document." } });
            }
            var id = Start(read, result);
            context.Response.Headers["Operation-Location"] = $"{context.Request.Scheme}://{context.Request.Host}{results}/{id}";
            return Results.StatusCode(StatusCodes.Status202Accepted);
        });

        app.MapGet(results + "/{id}", (HttpContext context, string id) =>
            HasKey(context.Request, key) ? Poll(id) : Results.Unauthorized());
    }

    /// <summary>
    /// Starts reading the document and returns the operation id. The operation is "running" until
    /// the read ends, then "succeeded" with what <paramref name="result"/> makes of the pages'
    /// lines, or "failed" with an error.
    /// </summary>
    private static string Start(Func<Task<byte[]>> document, Func<List<List<Line>>, JsonObject> result)
    {
        var id = Guid.NewGuid().ToString();
        Operations[id] = new JsonObject { ["status"] = "running" };
        _ = Task.Run(async () =>
        {
            try
            {
                Operations[id] = new JsonObject { ["status"] = "succeeded", ["analyzeResult"] = result(await ReadPages(await document())) };
            }
            catch (Exception ex)
            {
                Operations[id] = new JsonObject
                {
                    ["status"] = "failed",
                    ["error"] = new JsonObject { ["code"] = "InvalidContent", ["message"] = ex.Message }
                };
            }
        });
        return id;
    }

    private static IResult Poll(string id) =>
        Operations.TryGetValue(id, out var state) ? Results.Json(state) : Results.NotFound();

    /// <summary>Reads the document's text with tesseract, a page at a time.</summary>
    private static async Task<List<List<Line>>> ReadPages(byte[] document)
    {
        var folder = Directory.CreateTempSubdirectory("stub_read_").FullName;
        try
        {
            var input = Path.Combine(folder, "document");
            await File.WriteAllBytesAsync(input, document);
            var images = new List<string> { input };
            if (document.Length > 4 && System.Text.Encoding.ASCII.GetString(document, 0, 5) == "%PDF-")
            {
                await Run("pdftoppm", "-r", "200", "-png", input, Path.Combine(folder, "page"));
                images = Directory.GetFiles(folder, "page*.png").Order().ToList();
            }
            var pages = new List<List<Line>>();
            foreach (var image in images)
            {
                pages.Add(Lines(await Run("tesseract", image, "stdout", "tsv")));
            }
            return pages;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Joins tesseract's words (TSV rows of level 5) into lines by block, paragraph and line
    /// number; a line's box spans its words' boxes.
    /// </summary>
    private static List<Line> Lines(string tsv)
    {
        var words = tsv.Split('\n').Skip(1).Select(row => row.TrimEnd('\r').Split('\t'))
            .Where(cells => cells.Length == 12 && cells[0] == "5" && cells[11].Trim().Length > 0);
        return words.GroupBy(cells => (cells[2], cells[3], cells[4]))
            .Select(line =>
            {
                var boxes = line.Select(cells => cells[6..10].Select(int.Parse).ToArray()).ToList();
                return new Line(string.Join(" ", line.Select(cells => cells[11].Trim())),
                    boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Max(b => b[0] + b[2]), boxes.Max(b => b[1] + b[3]));
            })
            .ToList();
    }

    private static async Task<string> Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{program} could not read the document: {error.Trim()}");
        }
        return await output;
    }

    /// <summary>Fetches a document that the caller names by URL.</summary>
    public static Func<Task<byte[]>> FromUrl(HttpContext context, string url)
    {
        var client = context.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient();
        return () => client.GetByteArrayAsync(url);
    }

    private static bool HasKey(HttpRequest request, string key) =>
        request.Headers["Ocp-Apim-Subscription-Key"] == key;
}
