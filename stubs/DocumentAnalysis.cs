// Stand-in for the hosted document-analysis service that AzureOcrService calls: the analyze call
// takes the document as base64Source or urlSource and answers 202 with an Operation-Location,
// where the read text is found as analyzeResult.pages[].lines[].content.
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

public static class DocumentAnalysis
{
    private const string Model = "/formrecognizer/documentModels/prebuilt-document";

    public static void Map(WebApplication app, string key) =>
        Reader.Map(app, key, Model + ":analyze", Model + "/analyzeResults", Document, pages => new JsonObject
        {
            ["pages"] = new JsonArray(pages.Select((lines, index) => (JsonNode)new JsonObject
            {
                ["pageNumber"] = index + 1,
                ["lines"] = new JsonArray(lines.Select(line => (JsonNode)new JsonObject { ["content"] = line.Text }).ToArray())
            }).ToArray())
        });

    private static async Task<Func<Task<byte[]>>?> Document(HttpContext context)
    {
        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
        if (body?["base64Source"]?.GetValue<string>() is string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            return () => Task.FromResult(bytes);
        }
        return body?["urlSource"]?.GetValue<string>() is string url ? Reader.FromUrl(context, url) : null;
    }
}
