// Stand-in for the hosted document-analysis service that AzureOcrService calls: the analyze call
// takes the document as base64Source or urlSource and answers 202 with an Operation-Location,
// where the read text is found as analyzeResult.pages[].lines[].content.
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

public static class DocumentAnalysis
{
    private const string Model = "/formrecognizer/documentModels/prebuilt-document";

    public static void Map(WebApplication app, string key)
    {
        app.MapPost(Model + ":analyze", async (HttpContext context) =>
        {
            if (!Reader.HasKey(context.Request, key)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            Func<Task<byte[]>> document;
            if (body?["base64Source"]?.GetValue<string>() is string base64)
            {
                var bytes = Convert.FromBase64String(base64);
                document = () => Task.FromResult(bytes);
            }
            else if (body?["urlSource"]?.GetValue<string>() is string url)
            {
                document = Reader.FromUrl(context, url);
            }
            else
            {
                return Results.BadRequest(new { error = new { code = "InvalidRequest", message = "base64Source or urlSource is required." } });
            }
            var id = Reader.Start(document, pages => new JsonObject
            {
                ["pages"] = new JsonArray(pages.Select((lines, index) => (JsonNode)new JsonObject
                {
                    ["pageNumber"] = index + 1,
                    ["lines"] = new JsonArray(lines.Select(line => (JsonNode)new JsonObject { ["content"] = line.Text }).ToArray())
                }).ToArray())
            });
            context.Response.Headers["Operation-Location"] = $"{context.Request.Scheme}://{context.Request.Host}{Model}/analyzeResults/{id}";
            return Results.StatusCode(StatusCodes.Status202Accepted);
        });

        app.MapGet(Model + "/analyzeResults/{id}", (HttpContext context, string id) =>
            Reader.HasKey(context.Request, key) ? Reader.Poll(id) : Results.Unauthorized());
    }
}
