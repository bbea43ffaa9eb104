// Stand-in for the hosted chat model that OpenAIService calls at /v1/chat/completions. It is no
// language model: it reads the invoice text that the last user message carries ("Label: value"
// lines, amounts with their currency symbol, item lines) and answers, as choices[0].message.content,
// one JSON object in the structure that the prompt asks for, holding the fields it found.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bill_Right_New.Stubs;

public static class ChatModel
{
    private const string TextMarker = "The extracted text from the invoice is:";

    // A label, lower-cased with all but its letters dropped, and the field that it names.
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["invoice"] = "invoiceNumber", ["invoiceno"] = "invoiceNumber", ["invoicenumber"] = "invoiceNumber",
        ["date"] = "invoiceDate", ["invoicedate"] = "invoiceDate", ["issuedate"] = "invoiceDate",
        ["duedate"] = "dueDate", ["due"] = "dueDate", ["paymentdue"] = "dueDate",
        ["vendor"] = "vendorName", ["vendorname"] = "vendorName", ["from"] = "vendorName", ["supplier"] = "vendorName",
        ["address"] = "vendorAddress", ["vendoraddress"] = "vendorAddress",
        ["billto"] = "billingAddress", ["billingaddress"] = "billingAddress",
        ["subtotal"] = "subTotal",
        ["tax"] = "taxAmount", ["taxamount"] = "taxAmount", ["vat"] = "taxAmount", ["salestax"] = "taxAmount",
        ["total"] = "totalAmount", ["totalamount"] = "totalAmount", ["amountdue"] = "totalAmount",
        ["totaldue"] = "totalAmount", ["balancedue"] = "totalAmount", ["grandtotal"] = "totalAmount",
        ["currency"] = "currency",
        ["item"] = "items",
    };

    private static readonly Dictionary<string, string> Currencies = new() { ["$"] = "USD", ["€"] = "EUR", ["£"] = "GBP", ["¥"] = "JPY" };

    private static readonly string[] DateFormats =
        { "yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy", "dd.MM.yyyy", "MMMM d, yyyy", "MMM d, yyyy", "d MMMM yyyy", "d MMM yyyy" };

    private static readonly Regex Amount = new(@"(?<symbol>[$€£¥])?\s*(?<number>\d[\d,]*(?:\.\d+)?)");

    // An item row as a table reads: description, quantity, unit price, amount.
    private static readonly Regex ItemRow = new(@"^(?<description>[A-Za-z][^:]*?)\s+(?<quantity>\d+(?:\.\d+)?)\s+[$€£¥]?(?<price>\d[\d,]*\.\d{2})\s+[$€£¥]?(?<amount>\d[\d,]*\.\d{2})$");

    public static void Map(WebApplication app, string key)
    {
        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + key)
            {
                return Results.Json(new { error = new { message = "Incorrect API key provided." } }, statusCode: StatusCodes.Status401Unauthorized);
            }
            // A body that is not JSON, or whose messages is not an array, makes this code throw,
            // so the stub answers with a server error, where the hosted API answers 400 with an
            // error object.
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var prompt = body?["messages"]?.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
            if (prompt == null)
            {
                return Results.Json(new { error = new { message = "A user message is required." } }, statusCode: StatusCodes.Status400BadRequest);
            }
            var marker = prompt.IndexOf(TextMarker, StringComparison.Ordinal);
            var fields = ReadInvoice(marker >= 0 ? prompt[(marker + TextMarker.Length)..] : prompt);
            // The reply has no usage field, which the hosted API gives with its token counts. The
            // model is echoed from the request, null when the body names none, where the hosted
            // API refuses a request without a model.
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = body?["model"]?.GetValue<string>(),
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = fields.ToJsonString() }, finish_reason = "stop" }
                }
            });
        });
    }

    /// <summary>
    /// The invoice's fields as the prompt's JSON structure names them; a field that the text does
    /// not give is left out. The first line that gives a field decides it.
    /// </summary>
    private static JsonObject ReadInvoice(string text)
    {
        var invoice = new JsonObject();
        var items = new JsonArray();
        string? symbol = null;
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var colon = line.IndexOf(':');
            var field = colon > 0 ? Labels.GetValueOrDefault(Regex.Replace(line[..colon], "[^A-Za-z]", "").ToLowerInvariant()) : null;
            var value = colon > 0 ? line[(colon + 1)..].Trim() : line;
            symbol ??= Amount.Matches(line).Select(m => m.Groups["symbol"].Value).FirstOrDefault(s => s.Length > 0);
            if (field == "items" && Item(value) is JsonObject item)
            {
                items.Add(item);
            }
            else if (field == null && ItemRow.Match(line) is { Success: true } row)
            {
                items.Add(new JsonObject
                {
                    ["description"] = row.Groups["description"].Value,
                    ["quantity"] = Number(row.Groups["quantity"].Value),
                    ["unitPrice"] = Number(row.Groups["price"].Value),
                    ["amount"] = Number(row.Groups["amount"].Value)
                });
            }
            else if (field != null && field != "items" && !invoice.ContainsKey(field) && value.Length > 0)
            {
                if (field is "subTotal" or "taxAmount" or "totalAmount")
                {
                    if (Amount.Match(value) is { Success: true } amount) invoice[field] = Number(amount.Groups["number"].Value);
                }
                else if (field is "invoiceDate" or "dueDate")
                {
                    if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        invoice[field] = date.ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    invoice[field] = value;
                }
            }
        }
        if (!invoice.ContainsKey("currency") && symbol != null) invoice["currency"] = Currencies[symbol];
        if (items.Count > 0) invoice["items"] = items;
        return invoice;
    }

    /// <summary>Reads "Office Supplies, Qty: 5, Price: $10.00, Total: $50.00".</summary>
    private static JsonObject? Item(string value)
    {
        var parts = Regex.Split(value, @",\s*(?=[A-Za-z ]+:)").Select(p => p.Trim()).ToList();
        if (parts[0].Length == 0) return null;
        var item = new JsonObject { ["description"] = parts[0] };
        foreach (var part in parts.Skip(1))
        {
            var colon = part.IndexOf(':');
            var amount = Amount.Match(part);
            if (colon < 0 || !amount.Success) continue;
            var name = part[..colon].Trim().ToLowerInvariant() switch
            {
                "qty" or "quantity" => "quantity",
                "price" or "unit price" or "rate" => "unitPrice",
                "total" or "amount" => "amount",
                _ => null
            };
            if (name != null) item[name] = Number(amount.Groups["number"].Value);
        }
        return item;
    }

    private static decimal Number(string text) => decimal.Parse(text.Replace(",", ""), CultureInfo.InvariantCulture);
}
