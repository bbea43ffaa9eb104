using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;

namespace Bill_Right_New.Pages
{
    /// <summary>
    /// Access is granted by setting a session flag. Pages that gate access are expected to check
    /// this key for the literal "true".
    /// </summary>
    public class LoginModel : PageModel
    {
        private readonly ILogger<LoginModel> _logger;
        /// <summary>
        /// This must match the key in LogoutModel, or logout will not clear the flag.
        /// </summary>
        private const string AccessKeySessionKey = "IsAuthenticated";
        private const string SecretKey = "YOUR_ACCESS_KEY";

        [BindProperty]
        public string? AccessKey { get; set; }

        [TempData]
        public string? ErrorMessage { get; set; }

        public LoginModel(ILogger<LoginModel> logger)
        {
            _logger = logger;
        }

        public IActionResult OnGet()
        {
            // If user is already logged in, redirect to index
            if (HttpContext.Session.GetString(AccessKeySessionKey) == "true")
            {
                return RedirectToPage("/Index");
            }
            
            return Page();
        }

        /// <summary>
        /// This is an exact, case-sensitive string match. A null or empty AccessKey never matches a
        /// non-empty SecretKey.
        /// </summary>
        public IActionResult OnPost()
        {
            // Simple comparison (no hashing for simplicity)
            if (AccessKey == SecretKey)
            {
                _logger.LogInformation("User authenticated successfully");
                
                // Store authentication state in session
                HttpContext.Session.SetString(AccessKeySessionKey, "true");
                
                return RedirectToPage("/Index");
            }
            
            _logger.LogWarning("Failed login attempt");
            // This is held in TempData and the page is returned directly, with no redirect.
            ErrorMessage = "Invalid access key. Please try again.";
            return Page();
        }
    }
} 
