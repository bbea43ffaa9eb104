/*
 * Drives the invoice pages through a logged-in client from AppFactory, with the outside services
 * replaced by app.Outside: Lines feeds the image read, ChatReply the chat reply, Failing names a
 * host that answers 500, Rows is the stored invoice table and Requests records each outgoing call.
 * Upload and delete go through real posted forms, so each post first fetches a page for its
 * antiforgery token. Save writes rows straight through SupabaseService so the list, details and
 * delete tests start from known data without uploading.
 */
using System.Net;
using Bill_Right_New.Models;
using Bill_Right_New.Services;

namespace Bill_Right_New.Tests;

public class InvoicePagesTests
{
    /// <summary>
    /// Every field here is checked on the details page in the first test; the failure theory also
    /// sets it, so only the named failure stops an upload.
    /// </summary>
    private const string ChatReply = """
        {"invoiceNumber": "INV-1001", "invoiceDate": "2024-01-15", "dueDate": "2024-02-14", "vendorName": "Acme Supplies Ltd",
         "vendorAddress": "12 High Street", "billingAddress": "Jane Doe", "subTotal": 95.00, "taxAmount": 9.50,
         "totalAmount": 104.50, "currency": "GBP",
         "items": [{"description": "Printer Paper", "quantity": 10, "unitPrice": 4.50, "amount": 45.00}]}
        """;

    /// <summary>
    /// A null fileName posts the token alone, which reaches the page's no-file message; the GET
    /// comes first because the token is read from the upload form's HTML.
    /// </summary>
    private static async Task<HttpResponseMessage> Upload(HttpClient client, string? fileName, byte[] content)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(AppFactory.Token(await client.GetStringAsync("/Invoice/Upload"))), "__RequestVerificationToken" }
        };
        if (fileName != null)
        {
            form.Add(new ByteArrayContent(content), "invoiceFile", fileName);
        }
        return await client.PostAsync("/Invoice/Upload", form);
    }

    /// <summary>
    /// 12.5m in EUR is what the list test expects to see as "12.50 EUR".
    /// </summary>
    private static Task<Invoice> Save(AppFactory app, string number) =>
        app.Service<SupabaseService>().SaveInvoiceAsync(new Invoice { InvoiceNumber = number, VendorName = "Vendor " + number, TotalAmount = 12.5m, Currency = "EUR" });

    [Fact]
    public async Task UploadShowsTheSavedInvoiceWithTheExtractedFields()
    {
        using var app = new AppFactory();
        app.Outside.Lines = new[] { "Invoice Number: INV-1001" };
        app.Outside.ChatReply = ChatReply;
        var client = await app.LoggedIn();
        var file = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

        var response = await Upload(client, "scan.png", file);

        // A good upload redirects to the details of the one row written, carries the file to the
        // OCR host as base64, and makes no image read because the chat reply already gives vendor
        // and total.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var saved = Assert.Single(app.Outside.Rows);
        Assert.Equal($"/Invoice/Details?id={saved["id"]}", response.Headers.Location?.OriginalString);
        Assert.Contains(app.Outside.Requests, r => r.StartsWith("POST http://ocr.test/") && r.Contains(Convert.ToBase64String(file)));
        Assert.DoesNotContain(app.Outside.Requests, r => r.Contains("vision.test"));
        var details = await client.GetStringAsync(response.Headers.Location!.OriginalString);
        foreach (var shown in new[] { "The invoice was uploaded and processed.", "INV-1001", "Acme Supplies Ltd", "12 High Street", "Jane Doe",
            "2024-01-15", "2024-02-14", "95.00", "9.50", "104.50 GBP", "Printer Paper", "4.50", "45.00" })
        {
            Assert.Contains(shown, details);
        }
    }

    /// <summary>
    /// The chat reply wraps its JSON in prose and has no vendor, total or due date, so these must
    /// come from the image lines; both number styles read as 1320.40 in USD, and the due date
    /// 2024-04-02 is 30 days after the invoice date 2024-03-03.
    /// </summary>
    [Theory]
    [InlineData("Total due: $1,320.40")]
    [InlineData("Total due: €1.320,40")]
    public async Task MissingVendorAndTotalComeFromTheImageRead(string totalLine)
    {
        using var app = new AppFactory();
        app.Outside.Lines = new[] { "NORTHWIND TRADING", totalLine };
        app.Outside.ChatReply = """Sure: {"invoiceNumber": "NW-77", "invoiceDate": "2024-03-03"}""";
        var client = await app.LoggedIn();

        var response = await Upload(client, "scan.pdf", new byte[] { 1, 2, 3 });

        var details = await client.GetStringAsync(response.Headers.Location!.OriginalString);
        Assert.Contains("<dd>NORTHWIND TRADING</dd>", details);
        Assert.Contains("1320.40 USD", details);
        Assert.Contains("<dd>2024-04-02</dd>", details);
    }

    /// <summary>
    /// Cases: no file, a disallowed extension, the OCR host failing, and the table host failing at
    /// save; each re-renders the form with status 200 and its message, shows no field-required
    /// text, stores nothing and writes a debug log.
    /// </summary>
    [Theory]
    [InlineData(null, null, "Please select a file to upload.")]
    [InlineData("notes.txt", null, "Error processing invoice: File extension .txt is not allowed.")]
    [InlineData("scan.png", "ocr.test", "Error processing invoice: Response status code does not indicate success: 500")]
    [InlineData("scan.png", "table.test", "Error processing invoice: Response status code does not indicate success: 500")]
    public async Task FailedUploadShowsItsMessageAndWritesADebugLog(string? fileName, string? failing, string message)
    {
        using var app = new AppFactory();
        app.Outside.Failing = failing;
        app.Outside.Lines = new[] { "Invoice Number: INV-1001" };
        app.Outside.ChatReply = ChatReply;
        var client = await app.LoggedIn();
        var logs = Path.Combine(AppFactory.Root, "logs");
        // One second back leaves room for the log file's write time being coarser than the clock.
        var before = DateTime.Now.AddSeconds(-1);

        var response = await Upload(client, fileName, new byte[] { 1, 2, 3 });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
        Assert.DoesNotContain("field is required", await response.Content.ReadAsStringAsync());
        Assert.Empty(app.Outside.Rows);
        Assert.Contains(Directory.GetFiles(logs, "debug_*.log"), log => File.GetLastWriteTime(log) >= before);
    }

    [Fact]
    public async Task StoreTestShowsItsResultAndWritesALog()
    {
        using var app = new AppFactory();
        var client = await app.LoggedIn();
        var before = DateTime.Now.AddSeconds(-1);

        // Reads the token from the upload page, then posts to its TestSupabase handler.
        var response = await AppFactory.PostForm(client, "/Invoice/Upload", "/Invoice/Upload?handler=TestSupabase");

        var saved = Assert.Single(app.Outside.Rows);
        var result = $"Test SUCCESS: Saved invoice to Supabase with ID {saved["id"]}";
        Assert.Contains(result, await response.Content.ReadAsStringAsync());
        // Exactly one supabase_test log is newer than the start time, and it holds the same result
        // text the page shows.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(AppFactory.Root, "logs"), "supabase_test_*.log"), l => File.GetLastWriteTime(l) >= before);
        Assert.Contains(result, File.ReadAllText(log));
    }

    [Fact]
    public async Task ListShowsTheSavedInvoices()
    {
        using var app = new AppFactory();
        var first = await Save(app, "A-1");
        await Save(app, "B-2");
        var client = await app.LoggedIn();

        var list = await client.GetStringAsync("/Invoice");

        // The list links each invoice number to its details page by the saved id.
        Assert.Contains($"<a href=\"/Invoice/Details?id={first.Id}\">A-1</a>", list);
        Assert.Contains("Vendor B-2", list);
        Assert.Contains("12.50 EUR", list);
    }

    /// <summary>
    /// With no failure a random id is simply not found; with the table host failing the read error
    /// is shown instead, and in neither case is the delete form offered.
    /// </summary>
    [Theory]
    [InlineData(null, "Invoice not found.")]
    [InlineData("table.test", "Error retrieving invoice data. Please try again later.")]
    public async Task DetailsOfAnUnknownOrUnreadableInvoiceSaysSo(string? failing, string message)
    {
        using var app = new AppFactory();
        app.Outside.Failing = failing;
        var client = await app.LoggedIn();

        var details = await client.GetStringAsync("/Invoice/Details?id=" + Guid.NewGuid());

        Assert.Contains(message, details);
        Assert.DoesNotContain("Delete this invoice", details);
    }

    [Theory]
    [InlineData(null, "Invoice was successfully deleted.")]
    [InlineData("table.test", "Failed to delete the invoice. It may have already been deleted.")]
    public async Task DeleteReturnsToTheListWithItsMessage(string? failing, string message)
    {
        using var app = new AppFactory();
        var invoice = await Save(app, "A-1");
        var client = await app.LoggedIn();
        var page = $"/Invoice/Details?id={invoice.Id}";
        var form = await client.GetStringAsync(page);
        Assert.Contains("Delete this invoice", form);
        // Failing is set only after the details page has loaded, so just the delete post meets the
        // failure.
        app.Outside.Failing = failing;

        var response = await AppFactory.PostForm(client, page, page + "&handler=Delete");

        Assert.Equal("/Invoice", response.Headers.Location?.OriginalString);
        // Cleared again so the list itself loads; the message set at delete still shows there
        // after the redirect.
        app.Outside.Failing = null;
        var list = await client.GetStringAsync("/Invoice");
        Assert.Contains(message, list);
        // A-1 stays in the list only when the delete failed.
        Assert.Equal(failing != null, list.Contains("A-1"));
    }

    [Fact]
    public async Task ListThatCannotLoadSaysSo()
    {
        using var app = new AppFactory();
        app.Outside.Failing = "table.test";
        var client = await app.LoggedIn();

        // When the table host fails, the list page still renders and shows its load error.
        Assert.Contains("Error loading invoices. Please try again later.", await client.GetStringAsync("/Invoice"));
    }
}
