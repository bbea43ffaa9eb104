/*
 * Plays every outside service in the app's tests. AppFactory makes it the primary handler of every
 * HttpClient, so each call is logged in Requests and then routed by host. A reader takes two
 * calls: a POST answered 202 with an Operation-Location, then a GET of that location answered with
 * the lines.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Bill_Right_New.Tests;

/// <summary>
/// Answers the four outside services for the tests, each on its own host: both readers give
/// <see cref="Lines"/>, the chat model gives <see cref="ChatReply"/>, and the invoices table keeps
/// <see cref="Rows"/>. The host named by <see cref="Failing"/> answers 500.
/// </summary>
public class FakeServices : HttpMessageHandler
{
    public string[] Lines { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// Only the ocr.test poll reports this status; vision.test always says succeeded. The ocr
    /// answer carries its InvalidContent error and its lines whatever the status.
    /// </summary>
    public string OcrStatus { get; set; } = "succeeded";
    public string ChatReply { get; set; } = "{}";
    /// <summary>
    /// This is compared with the host alone, e.g. "chat.test", and the request is still logged
    /// before the 500.
    /// </summary>
    public string? Failing { get; set; }
    public List<JsonObject> Rows { get; } = new();
    public List<string> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add($"{request.Method} {uri} {body}");
        if (uri.Host == Failing)
        {
            return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("service down") };
        }
        var post = request.Method == HttpMethod.Post;
        // A POST to either reader starts an operation, and any other method polls it. chat.test
        // gives the same reply to any method, and every other host, such as table.test, is the
        // table.
        return uri.Host switch
        {
            "ocr.test" or "vision.test" when post => Accepted($"http://{uri.Host}/result"),
            "ocr.test" => Json(new JsonObject
            {
                ["status"] = OcrStatus,
                ["error"] = new JsonObject { ["code"] = "InvalidContent" },
                ["analyzeResult"] = new JsonObject { ["pages"] = new JsonArray(new JsonObject { ["lines"] = Items(Lines.Select(l => new JsonObject { ["content"] = l })) }) }
            }),
            "vision.test" => Json(new JsonObject
            {
                ["status"] = "succeeded",
                ["analyzeResult"] = new JsonObject
                {
                    ["readResults"] = new JsonArray(new JsonObject
                    {
                        ["lines"] = Items(Lines.Select(l => new JsonObject { ["text"] = l, ["boundingBox"] = new JsonArray(0, 0, 9, 0, 9, 9, 0, 9) }))
                    })
                }
            }),
            "chat.test" => Json(new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = ChatReply } })
            }),
            _ => Table(request.Method, uri, body)
        };
    }

    private HttpResponseMessage Table(HttpMethod method, Uri uri, string body)
    {
        // Only the id filter is read, so "eq.abc" gives "abc". Any other filter is ignored, and
        // without an id every row is selected.
        var id = System.Web.HttpUtility.ParseQueryString(uri.Query)["id"]?.Replace("eq.", "");
        var selected = Rows.Where(row => id == null || row["id"]!.ToString() == id).ToList();
        if (method == HttpMethod.Post)
        {
            // The posted row is stored as sent, with no id or created_at filled in. It is answered
            // as a copy inside a one-element array.
            var row = JsonNode.Parse(body)!.AsObject();
            Rows.Add(row);
            return Json(new JsonArray(row.DeepClone()), HttpStatusCode.Created);
        }
        if (method == HttpMethod.Delete)
        {
            // A DELETE without an id filter empties the table.
            Rows.RemoveAll(selected.Contains);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
        // Rows are cloned on the way out, so a caller that alters a result leaves the stored row
        // unchanged.
        return Json(Items(selected.Select(row => (JsonObject)row.DeepClone())));
    }

    private static JsonArray Items(IEnumerable<JsonObject> items) => new(items.ToArray<JsonNode>());

    private static HttpResponseMessage Accepted(string operation)
    {
        var response = new HttpResponseMessage(HttpStatusCode.Accepted);
        response.Headers.Add("Operation-Location", operation);
        return response;
    }

    private static HttpResponseMessage Json(JsonNode json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json") };
}
