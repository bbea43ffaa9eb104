/*
 * Takes an uploaded invoice file, saves a copy under uploads and writes a step-by-step debug log
 * under logs in the content root, then hands the file to InvoiceProcessingService. On success the
 * browser is redirected to the details page of the new invoice. On any failure the error is
 * logged, recorded in ModelState and ErrorMessage, and the upload page is shown again. A second
 * handler runs the service's Supabase test and writes its result to ViewData and to its own log
 * file.
 */
using Bill_Right_New.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Pages.Invoice
{
    public class UploadModel : PageModel
    {
        private readonly InvoiceProcessingService _invoiceProcessingService;
        private readonly ILogger<UploadModel> _logger;
        private readonly IWebHostEnvironment _env;
        
        // Properties to store success state between redirects
        [TempData]
        public bool UploadSuccessful { get; set; }
        
        [TempData]
        public Guid? ProcessedInvoiceId { get; set; }
        
        [TempData]
        public string? ErrorMessage { get; set; }
        
        // Property for debug output - bound to form
        [BindProperty]
        public string DebugOutput { get; set; } = string.Empty;
        
        public UploadModel(
            InvoiceProcessingService invoiceProcessingService,
            ILogger<UploadModel> logger,
            IWebHostEnvironment env)
        {
            _invoiceProcessingService = invoiceProcessingService;
            _logger = logger;
            _env = env;
        }
        
        public void OnGet()
        {
            // Clear temp data on new GET
            ErrorMessage = null;
            DebugOutput = null;
        }
        
        /// <summary>
        /// invoiceFile is bound by name from the posted form field. A missing field leaves it null,
        /// which the check inside the log writer handles.
        /// </summary>
        public async Task<IActionResult> OnPostAsync(IFormFile invoiceFile)
        {
        try
        {
            _logger.LogInformation("Invoice upload process started");
            
            // Set up debug output file
            var logDir = Path.Combine(_env.ContentRootPath, "logs");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // upload is harmless.
            Directory.CreateDirectory(logDir);
            // The time names the file; the suffix keeps two uploads in the same second apart.
            var debugFile = Path.Combine(logDir, $"debug_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.log");
            
            // Everything up to the processing result runs inside this writer. The log file is
            // therefore closed both on the early return and on a rethrown error, before the outer
            // catch runs.
            using (var sw = new StreamWriter(debugFile))
            {
                sw.WriteLine("=== DEBUG LOG ===");
                sw.WriteLine($"Time: {DateTime.Now}");
                
                // A missing field and a zero-length file both stop here with a field-level error,
                // before anything is saved to uploads.
                if (invoiceFile == null || invoiceFile.Length == 0)
                {
                    sw.WriteLine("No file was uploaded");
                    ModelState.AddModelError("invoiceFile", "Please select a file to upload.");
                    return Page();
                }
                
                sw.WriteLine("Checking invoice file");
                sw.WriteLine($"File received: {invoiceFile.FileName}, Size: {invoiceFile.Length} bytes");
                sw.WriteLine($"Content type: {invoiceFile.ContentType}");
                
                _logger.LogInformation($"Processing invoice file: {invoiceFile.FileName}");
                
                // Save the file for debugging
                    var debugFilename = $"debug_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{Path.GetExtension(invoiceFile.FileName)}";
                    // The stored copy keeps the upload's extension, so a file named scan.pdf is
                    // saved with a .pdf ending, and a name without an extension gives a file
                    // without one.
                    var uploadsDir = Path.Combine(_env.ContentRootPath, "uploads");
                    Directory.CreateDirectory(uploadsDir);
                    var debugFilePath = Path.Combine(uploadsDir, debugFilename);

                    sw.WriteLine($"Saving debug file to: {debugFilePath}");
                    using (var fileStream = new FileStream(debugFilePath, FileMode.Create))
                    {
                        await invoiceFile.CopyToAsync(fileStream);
                    }
                    sw.WriteLine("Direct file save successful");
                    
                    // Add debugging to see the actual processing steps
                    sw.WriteLine("Starting invoice processing");
                    // The inner catch only adds the message, the stack trace and the first inner
                    // exception to the debug log. The bare throw then passes the same exception,
                    // with its stack intact, to the outer catch, which builds the response.
                    try
                    {
                        var invoice = await _invoiceProcessingService.ProcessInvoiceAsync(invoiceFile);
                        sw.WriteLine($"Invoice processed successfully. ID: {invoice.Id}");
                        _logger.LogInformation($"Invoice processed successfully. ID: {invoice.Id}");
                        
                        // Store success info in TempData
                        UploadSuccessful = true;
                        // As TempData properties, these values are kept for the request that
                        // follows the redirect.
                        ProcessedInvoiceId = invoice.Id;
                        
                        return RedirectToPage("./Details", new { id = invoice.Id });
                    }
                    catch (Exception ex)
                    {
                        sw.WriteLine($"CAUGHT ERROR in invoice processing: {ex.Message}");
                        sw.WriteLine($"Stack trace: {ex.StackTrace}");
                        
                        if (ex.InnerException != null)
                        {
                            sw.WriteLine($"Inner exception: {ex.InnerException.Message}");
                            sw.WriteLine($"Inner stack trace: {ex.InnerException.StackTrace}");
                        }
                        
                        throw; // Re-throw to let the outer catch handle it
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from directory creation, file saving, log writing and processing all end
                // here. The message goes to the logger, the console, ModelState and ErrorMessage,
                // and the page is redisplayed rather than redirected.
                _logger.LogError(ex, "Error processing invoice upload");
                Console.WriteLine($"Error processing invoice upload: {ex.Message}");
                
                ModelState.AddModelError(string.Empty, $"Error processing invoice: {ex.Message}");
                ErrorMessage = $"Error processing invoice: {ex.Message}";
                
                // Add the error to debug output
                if (ex.InnerException != null)
                {
                    // Because DebugOutput is a bound property, it holds whatever the form posted,
                    // and only the first inner exception's message is appended to it.
                    DebugOutput += $"\nInner exception: {ex.InnerException.Message}";
                }
                
                return Page();
            }
        }

        // Add a simple test method to directly test Supabase interactions
        public async Task<IActionResult> OnPostTestSupabaseAsync()
        {
            // Razor Pages runs this as the "TestSupabase" handler because of its name. On failure
            // the same ViewData key holds a TEST FAILED message instead of the result.
            try
            {
                var result = await _invoiceProcessingService.TestSupabaseServiceAsync();
                ViewData["TestResult"] = result;
                
                // Also write to a log file
                var logDir = Path.Combine(_env.ContentRootPath, "logs");
                Directory.CreateDirectory(logDir);
                // Named like the upload debug log, with a time and a GUID, but with a
                // supabase_test prefix.
                var logFile = Path.Combine(logDir, $"supabase_test_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.log");
                
                using (var writer = new StreamWriter(logFile))
                {
                    writer.WriteLine("=== SUPABASE TEST LOG ===");
                    writer.WriteLine($"Time: {DateTime.Now}");
                    writer.WriteLine(result);
                }
                
                return Page();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing Supabase connection");
                ModelState.AddModelError(string.Empty, $"Error testing Supabase: {ex.Message}");
                ViewData["TestResult"] = $"TEST FAILED: {ex.Message}";
                return Page();
            }
        }
    }
}
