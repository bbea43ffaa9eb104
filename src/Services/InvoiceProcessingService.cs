/*
 * Turns an uploaded invoice file into a stored Invoice through a fixed sequence in which each step
 * consumes the previous step's output. DocumentUploadService saves the file and returns its
 * relative URL, AzureOcrService reads text from that URL, and OpenAIService converts the text into
 * an Invoice. When the vendor name is blank or the total is not positive, ComputerVisionService is
 * asked for those two values. Remaining gaps get defaults, and SupabaseService stores the record.
 * Separate diagnostic methods exercise the OCR, OpenAI and storage services with fixed sample
 * input and report the outcome as text instead of throwing.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Bill_Right_New.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Services
{
    public class InvoiceProcessingService
    {
        private readonly DocumentUploadService _documentUploadService;
        private readonly AzureOcrService _azureOcrService;
        private readonly ComputerVisionService _computerVisionService;
        private readonly OpenAIService _openAIService;
        private readonly SupabaseService _supabaseService;
        private readonly ILogger<InvoiceProcessingService> _logger;
        
        // Minimum fields required for a valid invoice
        private readonly List<string> _criticalFields = new List<string> { "company_name", "total_amount" };

        /// <summary>
        /// All collaborators arrive by constructor injection; no per-call data is kept in fields,
        /// and each call works only on its own Invoice instance.
        /// </summary>
        public InvoiceProcessingService(
            DocumentUploadService documentUploadService,
            AzureOcrService azureOcrService,
            ComputerVisionService computerVisionService,
            OpenAIService openAIService,
            SupabaseService supabaseService,
            ILogger<InvoiceProcessingService> logger)
        {
            _documentUploadService = documentUploadService;
            _azureOcrService = azureOcrService;
            _computerVisionService = computerVisionService;
            _openAIService = openAIService;
            _supabaseService = supabaseService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the same Invoice object that was passed to storage. Every failure except one
        /// inside the Computer Vision fallback is logged and rethrown, and a failure after step 1
        /// leaves the saved upload on disk.
        /// </summary>
        public async Task<Invoice> ProcessInvoiceAsync(IFormFile file)
        {
            try
            {
                // Reading file.FileName here means a null file throws a NullReferenceException
                // before the upload service's own null check can run; the outer catch logs it and
                // rethrows.
                _logger.LogInformation($"Starting invoice processing for file: {file.FileName}, size: {file.Length} bytes");
                Console.WriteLine($"Starting invoice processing for file: {file.FileName}, size: {file.Length} bytes");
                
                // Step 1: Upload document
                _logger.LogInformation("Step 1: Uploading document");
                Console.WriteLine("Step 1: Uploading document");
                string documentUrl = await _documentUploadService.UploadDocumentAsync(file);
                _logger.LogInformation($"Document uploaded successfully. URL: {documentUrl}");
                Console.WriteLine($"Document uploaded successfully. URL: {documentUrl}");
                
                // DocumentUploadService either returns a non-empty "/uploads/..." string or
                // throws, so this guard protects later steps only if that contract changes.
                if (string.IsNullOrEmpty(documentUrl))
                {
                    var errorMessage = "Document upload failed - empty URL returned";
                    _logger.LogError(errorMessage);
                    Console.WriteLine(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }
                
                // Step 2: Extract text with Azure OCR
                _logger.LogInformation("Step 2: Extracting text with Azure OCR from URL: " + documentUrl);
                Console.WriteLine("Step 2: Extracting text with Azure OCR from URL: " + documentUrl);
                // OCR receives the relative URL exactly as returned by the upload step. The next
                // line reads Length, so a null result ends processing through the catch block.
                string extractedText = await _azureOcrService.ExtractTextFromImageAsync(documentUrl);
                _logger.LogInformation($"Text extracted. Length: {extractedText.Length} characters");
                Console.WriteLine($"Text extracted. Length: {extractedText.Length} characters");
                
                // Log a sample of the extracted text for debugging
                if (extractedText.Length > 0)
                {
                    // Math.Min keeps Substring within range: a 40-character text is logged whole,
                    // a 500-character text is cut to 100. The "..." is appended in both cases.
                    var sampleLength = Math.Min(extractedText.Length, 100);
                    _logger.LogInformation("Sample of extracted text: " + extractedText.Substring(0, sampleLength) + "...");
                    Console.WriteLine("Sample of extracted text: " + extractedText.Substring(0, sampleLength) + "...");
                }
                
                // Step 3: Process with OpenAI
                _logger.LogInformation("Step 3: Processing with OpenAI");
                Console.WriteLine("Step 3: Processing with OpenAI");
                // The returned invoice is dereferenced on the next line without a null check, so a
                // null result surfaces as an exception in the outer catch.
                Invoice invoice = await _openAIService.ExtractInvoiceDataAsync(extractedText);
                _logger.LogInformation($"Invoice data extracted. Invoice number: {invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                Console.WriteLine($"Invoice data extracted. Invoice number: {invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                
                // Check if critical fields are missing and use Computer Vision as backup
                bool missingCriticalFields = string.IsNullOrWhiteSpace(invoice.VendorName) || 
                                            invoice.TotalAmount <= 0;
                
                if (missingCriticalFields)
                {
                    _logger.LogWarning("Critical fields missing. Using Computer Vision as backup");
                    Console.WriteLine("Critical fields missing. Using Computer Vision as backup");
                    
                    try
                    {
                        // Extract critical fields using Computer Vision
                        var cvResults = await _computerVisionService.ExtractCriticalFieldsAsync(documentUrl);
                        
                        // A null or empty result skips every update, leaving the OpenAI values as
                        // they were.
                        if (cvResults != null && cvResults.Count > 0)
                        {
                            // Update missing fields with Computer Vision results
                            if (string.IsNullOrWhiteSpace(invoice.VendorName) && 
                                cvResults.TryGetValue("company_name", out string companyName))
                            {
                                invoice.VendorName = companyName;
                                _logger.LogInformation($"Applied company name from Computer Vision: {companyName}");
                                Console.WriteLine($"Applied company name from Computer Vision: {companyName}");
                            }
                            
                            if (invoice.TotalAmount <= 0 && 
                                cvResults.TryGetValue("total_amount", out string totalAmount))
                            {
                                // Strips common currency symbols and thousands separators before
                                // parsing, e.g. "$1,234.50" becomes 1234.50. A comma after the last
                                // dot and not followed by three digits is the decimal mark, so
                                // "€1.234,50" becomes 1234.50 too. An unparseable value leaves the
                                // total unchanged.
                                string amountText = totalAmount.Replace("$", "").Replace("€", "").Replace("£", "")
                                                              .Replace("¥", "").Trim();
                                // Worked cases for the test below: "1,234" has its comma at index
                                // 1 and no dot (-1); 1 > -1, but exactly three digits follow, so
                                // the comma is treated as a thousands separator and removed,
                                // giving "1234". "12,5" has one digit after the comma, so it
                                // becomes "12.5".
                                int lastComma = amountText.LastIndexOf(',');
                                amountText = lastComma > amountText.LastIndexOf('.') && amountText.Length - lastComma - 1 != 3
                                    ? amountText.Replace(".", "").Replace(",", ".")
                                    : amountText.Replace(",", "");
                                // NumberStyles.Number under the invariant culture accepts a
                                // leading sign and surrounding spaces. A parsed zero or negative
                                // value is still assigned, so the total can remain non-positive
                                // after the fallback.
                                if (decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedAmount))
                                {
                                    invoice.TotalAmount = parsedAmount;
                                    _logger.LogInformation($"Applied total amount from Computer Vision: {parsedAmount}");
                                    Console.WriteLine($"Applied total amount from Computer Vision: {parsedAmount}");
                                }
                            }
                        }
                    }
                    catch (Exception cvEx)
                    {
                        // The failure is swallowed on purpose so the invoice continues with the
                        // OpenAI data; EnsureInvoiceHasRequiredFields later fills a still-blank
                        // vendor name.
                        _logger.LogError(cvEx, "Error using Computer Vision backup: {ErrorMessage}", cvEx.Message);
                        Console.WriteLine($"Error using Computer Vision backup: {cvEx.Message}");
                        // Continue with existing data - don't fail the whole process
                    }
                }
                
                // Set the document URL on the invoice - ensure it's correctly formed as relative URL
                invoice.DocumentUrl = documentUrl; // This is relative: /uploads/filename.pdf
                
                // Ensure dates are set
                if (!invoice.InvoiceDate.HasValue)
                {
                    // A missing invoice date becomes the current UTC time, which also makes the
                    // due-date default below count from now.
                    invoice.InvoiceDate = DateTime.UtcNow;
                }
                
                if (!invoice.DueDate.HasValue)
                {
                    DateTime invoiceDate = invoice.InvoiceDate ?? DateTime.Now;
                    // The due date defaults to 30 days after the invoice date; for example, an
                    // invoice dated 10 days ago becomes due 20 days from now.
                    invoice.DueDate = invoiceDate.AddDays(30);
                }
                
                // Final validation to ensure required fields aren't empty
                EnsureInvoiceHasRequiredFields(invoice);
                
                // Step 4: Store in Supabase
                _logger.LogInformation("Step 4: Saving to Supabase");
                Console.WriteLine("Step 4: Saving to Supabase");
                // The save's return value is not used; the Id logged next and the invoice returned
                // both come from this local object.
                await _supabaseService.SaveInvoiceAsync(invoice);
                _logger.LogInformation($"Invoice saved to Supabase with ID: {invoice.Id}");
                Console.WriteLine($"Invoice saved to Supabase with ID: {invoice.Id}");
                
                return invoice;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing invoice: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR processing invoice: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Only the first level of inner exception is logged; deeper causes appear only in
                // the full exception passed to LogError above.
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                
                throw;
            }
        }
        
        /// <summary>
        /// Fills blank identity fields with defaults, mutating the invoice in place. A generated
        /// number looks like "INV-" plus the local date as yyyyMMdd plus the first 8 hex characters
        /// of a new GUID, taken from before its first hyphen. Whitespace-only values count as
        /// blank, and the completed invoice is then dumped as JSON to the console.
        /// </summary>
        private void EnsureInvoiceHasRequiredFields(Invoice invoice)
        {
            // Ensure critical fields have values
            if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
            {
                invoice.InvoiceNumber = $"INV-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 8)}";
                Console.WriteLine($"Generated invoice number: {invoice.InvoiceNumber}");
            }
            
            if (string.IsNullOrWhiteSpace(invoice.VendorName))
            {
                invoice.VendorName = "Unknown Vendor";
                Console.WriteLine("Set default vendor name: Unknown Vendor");
            }
            
            if (string.IsNullOrWhiteSpace(invoice.Currency))
            {
                invoice.Currency = "USD";
                Console.WriteLine("Set default currency: USD");
            }
            
            // Ensure timestamps exist
            if (invoice.CreatedAt == default)
            {
                invoice.CreatedAt = DateTime.UtcNow;
            }
            
            // Log the final invoice data
            var jsonInvoice = JsonSerializer.Serialize(invoice);
            Console.WriteLine($"Invoice after ensuring required fields: {jsonInvoice}");
        }

        // Helper method to get the base URL
        private string GetBaseUrl()
        {
            // Both the normal path and the catch branch return the same fixed local address, so
            // the result never varies.
            try
            {
                // Use the Kestrel development server HTTPS URL
                string baseUrl = "https://localhost:5001";
                
                _logger.LogInformation($"Using base URL: {baseUrl}");
                Console.WriteLine($"Using base URL: {baseUrl}");
                
                return baseUrl;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting base URL");
                Console.WriteLine($"Error getting base URL: {ex.Message}");
                
                // Fallback to a default value
                return "https://localhost:5001";
            }
        }

        /// <summary>
        /// Tests the Azure OCR service with a sample image
        /// </summary>
        /// <returns>Test result as string</returns>
        public async Task<string> TestAzureOcrServiceAsync()
        {
            // Every outcome is returned as a string rather than thrown: an empty or null OCR
            // result reports FAILED, and an exception reports FAILED with its message and stack
            // trace.
            try
            {
                _logger.LogInformation("Testing Azure OCR Service");
                Console.WriteLine("Testing Azure OCR Service");
                
                // Choose a sample image from our assets
                string sampleImageUrl = "https://raw.githubusercontent.com/Azure-Samples/cognitive-services-REST-api-samples/master/curl/form-recognizer/sample-invoice.pdf";
                
                // Add cache-busting parameter
                long ticks = DateTime.Now.Ticks;
                // Appending the current tick count as a query parameter makes each call request a
                // distinct URL, so no earlier cached response is reused.
                string urlWithCacheBuster = $"{sampleImageUrl}?t={ticks}";
                
                _logger.LogInformation($"Testing OCR with image URL: {urlWithCacheBuster}");
                Console.WriteLine($"Testing OCR with image URL: {urlWithCacheBuster}");
                
                string result = await _azureOcrService.ExtractTextFromImageAsync(urlWithCacheBuster);
                
                if (string.IsNullOrEmpty(result))
                {
                    return "Test FAILED: No text extracted from sample invoice";
                }
                
                Console.WriteLine($"Successfully extracted text from sample invoice: {result.Length} characters");
                return $"Test SUCCESS: Extracted {result.Length} characters from sample invoice";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Test FAILED with exception: {ex.Message}");
                return $"Test FAILED with exception: {ex.Message}\nStack trace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Tests the OpenAI service with a simple prompt
        /// </summary>
        /// <returns>Test result as string</returns>
        public async Task<string> TestOpenAIServiceAsync()
        {
            try
            {
                _logger.LogInformation("Testing OpenAI Service");
                Console.WriteLine("Testing OpenAI Service");
                
                string sampleText = @"Invoice #: INV-2023-001
Date: 01/15/2023
Vendor: ABC Company
Address: 123 Main St, Anytown, CA 12345
Item: Office Supplies, Qty: 5, Price: $10.00, Total: $50.00
Subtotal: $50.00
Tax: $5.00
Total: $55.00";
                
                // Success needs only a non-null invoice; the extracted field values are reported
                // but not checked against the sample text.
                Invoice? invoice = await _openAIService.ExtractInvoiceDataAsync(sampleText);
                
                if (invoice == null)
                {
                    return "Test FAILED: OpenAI returned null invoice";
                }
                
                Console.WriteLine($"Successfully extracted invoice data: Invoice #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                return $"Test SUCCESS: Extracted invoice data (Invoice #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName})";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Test FAILED with exception: {ex.Message}");
                return $"Test FAILED with exception: {ex.Message}\nStack trace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Tests the Supabase service with a sample invoice
        /// </summary>
        /// <returns>Test result as string</returns>
        public async Task<string> TestSupabaseServiceAsync()
        {
            try
            {
                _logger.LogInformation("Testing Supabase Service");
                Console.WriteLine("Testing Supabase Service");
                
                // Create a sample invoice for testing
                var testInvoice = new Invoice
                {
                    VendorName = "Test Vendor",
                    InvoiceNumber = $"TEST-{DateTime.Now:yyyyMMdd-HHmmss}",
                    InvoiceDate = DateTime.Now,
                    SubTotal = 100.00m,
                    TaxAmount = 10.00m,
                    TotalAmount = 110.00m,
                    Currency = "USD"
                };
                
                // Writes a real record to storage on every run, with a TEST- invoice number that
                // is unique per second of local time.
                var savedInvoice = await _supabaseService.SaveInvoiceAsync(testInvoice);
                
                // A result with Guid.Empty as its Id counts as a failure just like null, since it
                // shows no identifier was assigned.
                if (savedInvoice == null || savedInvoice.Id == Guid.Empty)
                {
                    return "Test FAILED: Supabase returned null or invalid invoice";
                }
                
                Console.WriteLine($"Successfully saved invoice to Supabase: ID = {savedInvoice.Id}");
                return $"Test SUCCESS: Saved invoice to Supabase with ID {savedInvoice.Id}";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Test FAILED with exception: {ex.Message}");
                return $"Test FAILED with exception: {ex.Message}\nStack trace: {ex.StackTrace}";
            }
        }

        /// <summary>
        /// Runs tests on all services to diagnose issues
        /// </summary>
        public async Task<string> TestAllServicesAsync()
        {
            // Each service section has its own try/catch, so a failure in one section is recorded
            // in the report and the remaining sections still run; the combined text is returned
            // and nothing is thrown.
            var results = new System.Text.StringBuilder();
            results.AppendLine("=== SYSTEM DIAGNOSTICS TEST ===");
            // Uses local time, unlike the UTC timestamps set on invoices in ProcessInvoiceAsync.
            results.AppendLine($"Time: {DateTime.Now}");
            results.AppendLine();
            
            // Test Azure OCR
            results.AppendLine("*** AZURE OCR SERVICE TEST ***");
            try
            {
                results.AppendLine("Creating test image URL...");
                
                // Choose a sample image from our assets
                string sampleImageUrl = "https://raw.githubusercontent.com/Azure-Samples/cognitive-services-REST-api-samples/master/curl/form-recognizer/sample-invoice.pdf";
                
                // Add cache-busting parameter
                long ticks = DateTime.Now.Ticks;
                string urlWithCacheBuster = $"{sampleImageUrl}?t={ticks}";
                
                results.AppendLine($"Testing OCR with image: {urlWithCacheBuster}");
                
                // Repeats the single OCR test inline so the report can also include a text sample,
                // which TestAzureOcrServiceAsync does not return.
                string result = await _azureOcrService.ExtractTextFromImageAsync(urlWithCacheBuster);
                
                if (string.IsNullOrEmpty(result))
                {
                    results.AppendLine("TEST FAILED: No text extracted");
                }
                else
                {
                    results.AppendLine($"TEST SUCCESS: Extracted {result.Length} characters");
                    // Unlike the sample in ProcessInvoiceAsync, "..." is added only when the text
                    // was actually cut; a 60-character result is shown whole without it.
                    string sample = result.Length > 100 ? result.Substring(0, 100) + "..." : result;
                    results.AppendLine($"Text sample: {sample}");
                }
            }
            catch (Exception ex)
            {
                results.AppendLine($"TEST FAILED with exception: {ex.Message}");
                results.AppendLine($"Stack trace: {ex.StackTrace}");
            }
            
            results.AppendLine();
            
            // Test OpenAI
            results.AppendLine("*** OPENAI SERVICE TEST ***");
            try
            {
                results.AppendLine("Testing OpenAI with simple prompt...");
                
                string sampleText = @"Invoice #: INV-2023-001
Date: 01/15/2023
Vendor: ABC Company
Address: 123 Main St, Anytown, CA 12345
Item: Office Supplies, Qty: 5, Price: $10.00, Total: $50.00
Subtotal: $50.00
Tax: $5.00
Total: $55.00";
                
                Invoice? invoice = await _openAIService.ExtractInvoiceDataAsync(sampleText);
                
                if (invoice == null)
                {
                    results.AppendLine("TEST FAILED: No response from OpenAI");
                }
                else
                {
                    results.AppendLine("TEST SUCCESS: Extracted invoice data from OpenAI");
                    // The extracted total and currency are included here so the report shows
                    // whether OpenAI picked up the sample's $55.00 total.
                    results.AppendLine($"Invoice: #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}, Total: {invoice.TotalAmount} {invoice.Currency}");
                }
            }
            catch (Exception ex)
            {
                results.AppendLine($"TEST FAILED with exception: {ex.Message}");
                results.AppendLine($"Stack trace: {ex.StackTrace}");
            }
            
            results.AppendLine();
            
            // Test Supabase
            results.AppendLine("*** SUPABASE SERVICE TEST ***");
            try
            {
                // TestSupabaseServiceAsync catches its own exceptions and returns them as text, so
                // storage failures normally arrive inside this string rather than in the catch
                // below.
                string supabaseResult = await TestSupabaseServiceAsync();
                results.AppendLine(supabaseResult);
            }
            catch (Exception ex)
            {
                results.AppendLine($"TEST FAILED with exception: {ex.Message}");
                results.AppendLine($"Stack trace: {ex.StackTrace}");
            }
            
            results.AppendLine();
            results.AppendLine("=== END OF DIAGNOSTICS TEST ===");
            
            return results.ToString();
        }
    }
}
