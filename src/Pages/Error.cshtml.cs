/*
 * Builds the model for the error page. It tags the failure with a request ID, takes the message
 * and, in development only, the detail that an earlier request left in TempData, then logs both.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Bill_Right_New.Pages

{
    /// <summary>
    /// The page is never cached, so each failure shows its own ID and message rather than a stored
    /// copy.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    [IgnoreAntiforgeryToken]
    public class ErrorModel : PageModel
    {
        private readonly ILogger<ErrorModel> _logger;
        private readonly IWebHostEnvironment _env;

        public string? RequestId { get; set; }
        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
        public bool IsDevelopment => _env.IsDevelopment();
        public string? ErrorMessage { get; set; }
        public string? ErrorDetail { get; set; }

        public ErrorModel(ILogger<ErrorModel> logger, IWebHostEnvironment env)
        {
            _logger = logger;
            _env = env;
        }

        public void OnGet()
        {
            // The current Activity ID lets the logged ID be matched to a trace; with no Activity
            // running, the per-request TraceIdentifier is used.
            RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
            // A missing entry, or one that is not a string, falls back to the generic text, so
            // ErrorMessage is never null after this.
            ErrorMessage = TempData["ErrorMessage"] as string ?? "An unknown error occurred.";
            
            // Detail is read only in development, so whatever was stored there stays off
            // production pages.
            if (IsDevelopment)
            {
                ErrorDetail = TempData["ErrorDetail"] as string;
            }
            
            _logger.LogError("Error occurred. RequestId: {RequestId}, Message: {ErrorMessage}", 
                RequestId, ErrorMessage);
        }
    }
} 
