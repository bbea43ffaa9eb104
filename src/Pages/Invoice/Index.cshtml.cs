/*
 * Lists every invoice returned by SupabaseService on the index page. If loading fails, the error
 * is logged and a general message is shown instead.
 */
using Bill_Right_New.Models;
using Bill_Right_New.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Pages.Invoice
{
    public class IndexModel : PageModel
    {
        private readonly SupabaseService _supabaseService;
        private readonly ILogger<IndexModel> _logger;

        public IndexModel(SupabaseService supabaseService, ILogger<IndexModel> logger)
        {
            _supabaseService = supabaseService;
            _logger = logger;
        }
        
        /// <summary>
        /// Set to an empty list so that, when loading throws, the view still has a list to iterate
        /// and simply shows no rows.
        /// </summary>
        public List<Bill_Right_New.Models.Invoice> Invoices { get; set; } = new List<Bill_Right_New.Models.Invoice>();

        public async Task OnGetAsync()
        {
            try
            {
                Invoices = await _supabaseService.GetInvoicesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading invoices");
                ModelState.AddModelError(string.Empty, "Error loading invoices. Please try again later.");
            }
        }
    }
}
