// Stand-in for the hosted invoices table that SupabaseService reaches over REST at
// /rest/v1/invoices: POST inserts a row (409 on an id already kept) and answers it under
// "Prefer: return=representation"; GET lists the rows and DELETE removes them, both narrowed by
// column=eq.value filters. Rows are kept in memory while the stand-ins run.
using System.Text.Json.Nodes;

namespace Bill_Right_New.Stubs;

public static class InvoicesTable
{
    private static readonly List<JsonObject> Rows = new();

    public static void Map(WebApplication app, string key)
    {
        const string Table = "/rest/v1/invoices";

        app.MapPost(Table, async (HttpContext context) =>
        {
            if (context.Request.Headers["apikey"] != key) return Unauthorized();
            if (await JsonNode.ParseAsync(context.Request.Body) is not JsonObject row) return Results.BadRequest();
            row["id"] ??= Guid.NewGuid().ToString();
            row["created_at"] ??= DateTime.UtcNow;
            lock (Rows)
            {
                if (Rows.Any(kept => Matches(kept, "id", row["id"]!.ToString())))
                {
                    return Results.Json(new { code = "23505", message = "duplicate key value violates unique constraint \"invoices_pkey\"" },
                        statusCode: StatusCodes.Status409Conflict);
                }
                Rows.Add(row);
            }
            return context.Request.Headers["Prefer"].ToString().Contains("return=representation")
                ? Results.Json(new[] { row }, statusCode: StatusCodes.Status201Created)
                : Results.StatusCode(StatusCodes.Status201Created);
        });

        app.MapGet(Table, (HttpContext context) =>
        {
            if (context.Request.Headers["apikey"] != key) return Unauthorized();
            lock (Rows)
            {
                return Results.Json(Rows.Where(row => Selected(row, context.Request.Query)).ToList());
            }
        });

        app.MapDelete(Table, (HttpContext context) =>
        {
            if (context.Request.Headers["apikey"] != key) return Unauthorized();
            lock (Rows)
            {
                Rows.RemoveAll(row => Selected(row, context.Request.Query));
            }
            return Results.NoContent();
        });
    }

    private static IResult Unauthorized() =>
        Results.Json(new { message = "Invalid API key" }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>True when the row passes every column=eq.value filter of the query.</summary>
    private static bool Selected(JsonObject row, IQueryCollection query) =>
        query.Where(filter => filter.Key != "select")
            .All(filter => filter.Value.ToString().StartsWith("eq.") && Matches(row, filter.Key, filter.Value.ToString()[3..]));

    private static bool Matches(JsonObject row, string column, string value) =>
        string.Equals(row[column]?.ToString(), value, StringComparison.OrdinalIgnoreCase);
}
