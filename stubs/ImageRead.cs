// Stand-in for the hosted image-read service that ComputerVisionService calls: the analyze call
// takes the image as bytes (application/octet-stream) or as { "url": ... } and answers 202 with an
// Operation-Location, where each read line is found in analyzeResult.readResults[].lines[] with its
// text and an eight-number boundingBox (the corners of tesseract's line box, clockwise).
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

public static class ImageRead
{
    private const string Read = "/vision/v3.1/read";

    public static void Map(WebApplication app, string key) =>
        Reader.Map(app, key, Read + "/analyze", Read + "/analyzeResults", Image, pages => new JsonObject
        {
            ["readResults"] = new JsonArray(pages.Select((lines, index) => (JsonNode)new JsonObject
            {
                ["page"] = index + 1,
                ["lines"] = new JsonArray(lines.Select(line => (JsonNode)new JsonObject
                {
                    ["text"] = line.Text,
                    ["boundingBox"] = new JsonArray(line.Left, line.Top, line.Right, line.Top, line.Right, line.Bottom, line.Left, line.Bottom)
                }).ToArray())
            }).ToArray())
        });

    private static async Task<Func<Task<byte[]>>?> Image(HttpContext context)
    {
        if (context.Request.ContentType?.StartsWith("application/json") == true)
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            return body?["url"]?.GetValue<string>() is string url ? Reader.FromUrl(context, url) : null;
        }
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        return () => Task.FromResult(bytes);
    }
}
