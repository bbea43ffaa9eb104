// Stand-in for the hosted image-read service that ComputerVisionService calls: the analyze call
// takes the image as bytes (application/octet-stream) or as { "url": ... } and answers 202 with an
// Operation-Location, where each read line is found in analyzeResult.readResults[].lines[] with its
// text and an eight-number boundingBox (the corners of tesseract's line box, clockwise).
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

public static class ImageRead
{
    private const string Read = "/vision/v3.1/read";

    public static void Map(WebApplication app, string key)
    {
        app.MapPost(Read + "/analyze", async (HttpContext context) =>
        {
            if (!Reader.HasKey(context.Request, key)) return Results.Unauthorized();
            Func<Task<byte[]>> image;
            if (context.Request.ContentType?.StartsWith("application/json") == true)
            {
                var body = await JsonNode.ParseAsync(context.Request.Body);
                if (body?["url"]?.GetValue<string>() is not string url)
                {
                    return Results.BadRequest(new { error = new { code = "InvalidImageUrl", message = "url is required." } });
                }
                image = Reader.FromUrl(context, url);
            }
            else
            {
                using var buffer = new MemoryStream();
                await context.Request.Body.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                image = () => Task.FromResult(bytes);
            }
            var id = Reader.Start(image, pages => new JsonObject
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
            context.Response.Headers["Operation-Location"] = $"{context.Request.Scheme}://{context.Request.Host}{Read}/analyzeResults/{id}";
            return Results.StatusCode(StatusCodes.Status202Accepted);
        });

        app.MapGet(Read + "/analyzeResults/{id}", (HttpContext context, string id) =>
            Reader.HasKey(context.Request, key) ? Reader.Poll(id) : Results.Unauthorized());
    }
}
