/*
 * Signs the user out by removing the session flag; GET then shows this page, while POST redirects
 * to the login page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Pages
{
    public class LogoutModel : PageModel
    {
        private readonly ILogger<LogoutModel> _logger;
        /// <summary>
        /// Must equal the key the login page sets, or removal leaves the session signed in.
        /// </summary>
        private const string AccessKeySessionKey = "IsAuthenticated";

        public LogoutModel(ILogger<LogoutModel> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// A plain GET also ends the session, so following any link here signs out.
        /// </summary>
        public IActionResult OnGet()
        {
            // Clear the authentication session
            HttpContext.Session.Remove(AccessKeySessionKey);
            _logger.LogInformation("User logged out");
            
            return Page();
        }

        public IActionResult OnPost()
        {
            // Clear the authentication session
            HttpContext.Session.Remove(AccessKeySessionKey);
            _logger.LogInformation("User logged out via POST");
            
            return RedirectToPage("/Login");
        }
    }
} 
