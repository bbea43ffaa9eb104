/*
 * Calls the services resolved from AppFactory directly instead of through pages, checking the
 * diagnostics report, how a chat reply is turned into an invoice, which company name and total the
 * image read picks, which addresses the OCR service accepts, how secrets fall back to other
 * configuration names, and which uploads are kept. Several tests switch the current culture to
 * de-DE so that number and date handling is shown not to follow the server culture.
 */
using System.Globalization;
using Bill_Right_New.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bill_Right_New.Tests;

public class ServiceRulesTests
{
    [Fact]
    public async Task DiagnosticsReportEachService()
    {
        using var app = new AppFactory();
        app.Outside.Lines = new[] { "Invoice #: INV-2023-001" };
        app.Outside.ChatReply = """{"invoiceNumber": "INV-2023-001", "vendorName": "ABC Company", "totalAmount": 55}""";
        var diagnostics = app.Service<InvoiceProcessingService>();

        // 24 is the 23 characters of the line plus the one-character newline the OCR read appends
        // after each line.
        Assert.StartsWith("Test SUCCESS: Extracted 24 characters", await diagnostics.TestAzureOcrServiceAsync());
        Assert.Equal("Test SUCCESS: Extracted invoice data (Invoice #INV-2023-001, Vendor: ABC Company)", await diagnostics.TestOpenAIServiceAsync());
        Assert.StartsWith("Test SUCCESS: Saved invoice to Supabase with ID", await diagnostics.TestSupabaseServiceAsync());

        // With OCR failing, the full run still reports the OpenAI and Supabase sections, so one
        // failed service does not stop the others.
        app.Outside.Failing = "ocr.test";
        var report = await diagnostics.TestAllServicesAsync();

        Assert.Matches(@"\*\*\* AZURE OCR SERVICE TEST \*\*\*\s+Creating test image URL...\s+Testing OCR with image: \S+\s+TEST FAILED with exception: Response status code does not indicate success: 500", report);
        // Line endings are normalised so the two-line expectation holds on any platform; the total
        // prints as 55 USD though the reply gave no currency.
        Assert.Contains("TEST SUCCESS: Extracted invoice data from OpenAI\nInvoice: #INV-2023-001, Vendor: ABC Company, Total: 55 USD", report.ReplaceLineEndings("\n"));
        Assert.Matches(@"\*\*\* SUPABASE SERVICE TEST \*\*\*\s+Test SUCCESS: Saved invoice", report);
        // Two rows: one from the single Supabase test above and one from the full run.
        Assert.Equal(2, app.Outside.Rows.Count);
    }

    [Fact]
    public async Task ChatReplyIsReadFromTheJsonInsideItsProse()
    {
        using var app = new AppFactory();
        // A server whose culture writes the decimal mark as a comma.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The JSON sits inside prose and several values have the wrong type: vendorAddress becomes
        // null, the text "12.50" still reads as 12.50 under de-DE, true tax becomes 0, dueDate
        // "soon" becomes null, quantity "2" becomes 2, amount "x" becomes 0, and the missing
        // currency becomes USD.
        app.Outside.ChatReply = """
            Here is the invoice: {"invoiceNumber": "A-7", "vendorName": "Blue Sky Co.", "vendorAddress": 12,
            "totalAmount": "12.50", "taxAmount": true, "invoiceDate": "2024-01-15", "dueDate": "soon",
            "items": [{"description": "Pens", "quantity": "2", "unitPrice": 3, "amount": "x"}]} Let me know.
            """;

        var invoice = await app.Service<OpenAIService>().ExtractInvoiceDataAsync("Invoice A-7");

        Assert.Equal(("A-7", "Blue Sky Co.", null, "USD"), (invoice.InvoiceNumber, invoice.VendorName, invoice.VendorAddress, invoice.Currency));
        Assert.Equal((12.50m, 0m), (invoice.TotalAmount, invoice.TaxAmount));
        Assert.Equal((new DateTime(2024, 1, 15), (DateTime?)null), (invoice.InvoiceDate, invoice.DueDate));
        var item = Assert.Single(invoice.Items);
        Assert.Equal(("Pens", 2m, 3m, 0m), (item.Description, item.Quantity, item.UnitPrice, item.Amount));
        Assert.Contains(app.Outside.Requests, r => r.StartsWith("POST http://chat.test/v1/chat/completions") && r.Contains("Invoice A-7"));
    }

    /// <summary>
    /// No braces at all, or a closing brace before the opening one, gives FormatException; braces
    /// in order around invalid JSON gives JsonException.
    /// </summary>
    [Theory]
    [InlineData("I could not find an invoice.", typeof(FormatException))]
    [InlineData("} nothing {", typeof(FormatException))]
    [InlineData("{\"vendorName\": }", typeof(System.Text.Json.JsonException))]
    public async Task ChatReplyWithoutUsableJsonFails(string reply, Type failure)
    {
        using var app = new AppFactory();
        app.Outside.ChatReply = reply;

        var error = await Record.ExceptionAsync(() => app.Service<OpenAIService>().ExtractInvoiceDataAsync("Invoice A-7"));

        Assert.IsAssignableFrom(failure, error);
    }

    /// <summary>
    /// Rows are lines split on "|". The total keeps its currency sign without the space or trailing
    /// code, a bare "99.5" becomes "99.50" despite the de-DE culture and beats the subtotal line,
    /// and a key is absent when nothing fits, so GetValueOrDefault gives null.
    /// </summary>
    [Theory]
    [InlineData("Invoice no 5|2 Main Street|Blue Sky Co.|Amount due: $ 1,234.50 USD", "Blue Sky Co.", "$1,234.50")]
    [InlineData("thanks for your order|ACME LTD|Subtotal: $90.00|Total 99.5", "ACME LTD", "99.50")]
    [InlineData("thanks for your order|balance £7.25|see you soon", null, "£7.25")]
    [InlineData("paid in full, thank you", null, null)]
    public async Task ImageReadPicksCompanyNameAndTotal(string lines, string? company, string? total)
    {
        using var app = new AppFactory();
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        app.Outside.Lines = lines.Split('|');

        var fields = await app.Service<ComputerVisionService>().ExtractCriticalFieldsAsync("https://example.test/scan.png");

        Assert.Equal(company, fields.GetValueOrDefault("company_name"));
        Assert.Equal(total, fields.GetValueOrDefault("total_amount"));
        Assert.Contains(app.Outside.Requests, r => r.StartsWith("POST http://vision.test/vision/v3.1/read/analyze") && r.Contains("\"url\":\"https://example.test/scan.png\""));
    }

    [Fact]
    public async Task DocumentAnalysisIsSentAUrl()
    {
        using var app = new AppFactory();
        app.Outside.Lines = new[] { "Total: $5.00" };

        // Each recognised line comes back followed by Environment.NewLine, and a web address is
        // sent as urlSource rather than as file bytes.
        Assert.Equal("Total: $5.00" + Environment.NewLine, await app.Service<AzureOcrService>().ExtractTextFromImageAsync("https://example.test/scan.pdf"));
        Assert.Contains(app.Outside.Requests, r => r.StartsWith("POST http://ocr.test/formrecognizer/documentModels/prebuilt-document:analyze")
            && r.Contains("{\"urlSource\":\"https://example.test/scan.pdf\"}"));
    }

    [Fact]
    public async Task DocumentAnalysisRefusesOtherAddressesAndUnreadableFilesAndReportsAFailedRead()
    {
        using var app = new AppFactory();
        var ocr = app.Service<AzureOcrService>();
        // outside.png sits in the root next to wwwroot, while empty.png is a zero-length file
        // inside wwwroot.
        File.WriteAllText(Path.Combine(AppFactory.Root, "outside.png"), "not in the web root");
        File.WriteAllText(Path.Combine(AppFactory.Root, "wwwroot", "empty.png"), "");

        // A non-web scheme, a path escaping the web root, a missing file and an empty file are
        // each refused with their own exception before any request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => ocr.ExtractTextFromImageAsync("ftp://example.test/scan.pdf"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ocr.ExtractTextFromImageAsync("/../outside.png"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => ocr.ExtractTextFromImageAsync("/uploads/missing.png"));
        await Assert.ThrowsAsync<InvalidDataException>(() => ocr.ExtractTextFromImageAsync("/empty.png"));
        Assert.Empty(app.Outside.Requests);

        // A failed analysis status turns into an Exception whose message includes the service's
        // error body.
        app.Outside.OcrStatus = "failed";
        var failed = await Assert.ThrowsAsync<Exception>(() => ocr.ExtractTextFromImageAsync("https://example.test/scan.pdf"));
        Assert.Equal("OCR processing failed: {\"code\":\"InvalidContent\"}", failed.Message);
    }

    [Fact]
    public void SecretsFallBackToTheOlderNames()
    {
        using var app = new AppFactory();
        // Builds a SecretsManager over only the given in-memory settings, using the app's web host
        // environment.
        SecretsManager Secrets(params (string Key, string Value)[] settings) => new(
            new ConfigurationBuilder().AddInMemoryCollection(settings.ToDictionary(s => s.Key, s => (string?)s.Value)).Build(),
            NullLogger<SecretsManager>.Instance, app.Service<IWebHostEnvironment>());

        // An empty value under the newer key counts as unset, so the older name is used.
        Assert.Equal("old", Secrets(("ApiKeys:AzureOcr", ""), ("AZURE_FORM_RECOGNIZER_KEY", "old")).GetAzureOcrApiKey());
        Assert.Equal("nested", Secrets(("Azure:ComputerVision:Endpoint", "nested")).GetAzureComputerVisionEndpoint());
        // When both names are set, the NEXT_PUBLIC_ name wins.
        Assert.Equal("public", Secrets(("NEXT_PUBLIC_SUPABASE_URL", "public"), ("SUPABASE_URL", "plain")).GetSupabaseUrl());
        Assert.Equal("https://api.openai.com", Secrets().GetOpenAIEndpoint());
        Assert.Equal("http://local", Secrets(("OPENAI_ENDPOINT", "http://local")).GetOpenAIEndpoint());
        Assert.Equal("nested", Secrets(("OPENAI_API_KEY", ""), ("OpenAI:ApiKey", "nested")).GetOpenAIApiKey());
        // A Supabase key with no value under any name is an error rather than a default.
        Assert.Throws<ApplicationException>(() => Secrets().GetSupabaseKey());
    }

    /// <summary>
    /// The extension is kept lower-cased; a file without an extension or with no bytes is refused.
    /// </summary>
    [Theory]
    [InlineData("SCAN.PDF", 3, ".pdf")]
    [InlineData("scan", 3, null)]
    [InlineData("scan.jpeg", 0, null)]
    public async Task UploadKeepsOnlyInvoiceFilesWithContent(string fileName, int length, string? extension)
    {
        using var app = new AppFactory();
        var file = new FormFile(new MemoryStream(new byte[length]), 0, length, "invoiceFile", fileName);
        var upload = app.Service<DocumentUploadService>();

        if (extension == null)
        {
            await Assert.ThrowsAsync<ArgumentException>(() => upload.UploadDocumentAsync(file));
            return;
        }
        var url = await upload.UploadDocumentAsync(file);
        // The doubled braces leave a literal {36} in the pattern, matching a 36-character
        // lowercase id followed by the escaped extension.
        Assert.Matches($"^/uploads/[0-9a-f-]{{36}}\\{extension}$", url);
        // The file is stored under wwwroot at the returned path with all of its bytes.
        Assert.Equal(length, new FileInfo(Path.Combine(AppFactory.Root, "wwwroot" + url)).Length);
    }
}
