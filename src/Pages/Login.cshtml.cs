using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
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
        /// <summary>
        /// The access key, from the "AccessKey" setting. With no such setting no key is accepted.
        /// </summary>
        private readonly string? _secretKey;

        [BindProperty]
        public string? AccessKey { get; set; }

        [TempData]
        public string? ErrorMessage { get; set; }

        public LoginModel(ILogger<LoginModel> logger, IConfiguration configuration)
        {
            _logger = logger;
            _secretKey = configuration["AccessKey"];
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
        /// This is an exact, case-sensitive match. A null or empty AccessKey never matches a
        /// non-empty key, and nothing matches an empty key.
        /// </summary>
        public IActionResult OnPost()
        {
            // The hashes are compared in fixed time, so the time taken tells nothing of the key.
            if (!string.IsNullOrEmpty(_secretKey) && CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(Encoding.UTF8.GetBytes(AccessKey ?? "")), SHA256.HashData(Encoding.UTF8.GetBytes(_secretKey))))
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
