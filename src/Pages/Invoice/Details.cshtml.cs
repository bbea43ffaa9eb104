/*
 * Shows one invoice fetched by id from SupabaseService and deletes it on a post. A failed load is
 * logged and reported through ModelState, and the same page is still rendered. Every delete
 * outcome ends in a redirect to the index with a TempData message for that next request: success,
 * a false result and an exception each produce their own message.
 */
using Bill_Right_New.Models;
using Bill_Right_New.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Pages.Invoice
{
    public class DetailsModel : PageModel
    {
        private readonly SupabaseService _supabaseService;
        private readonly ILogger<DetailsModel> _logger;

        public DetailsModel(SupabaseService supabaseService, ILogger<DetailsModel> logger)
        {
            _supabaseService = supabaseService;
            _logger = logger;
        }
        
        /// <summary>
        /// Starts as null. If the lookup throws, the assignment never happens, so the page renders
        /// with only the model error and no invoice.
        /// </summary>
        public Bill_Right_New.Models.Invoice Invoice { get; set; } = null!;
        
        public async Task<IActionResult> OnGetAsync(Guid id)
        {
            try
            {
                Invoice = await _supabaseService.GetInvoiceByIdAsync(id);
                
                return Page();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving invoice");
                ModelState.AddModelError(string.Empty, "Error retrieving invoice data. Please try again later.");
                return Page();
            }
        }

        /// <summary>
        /// Razor Pages runs this as the "Delete" handler because of its OnPost{Handler}Async name.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(Guid id)
        {
            try
            {
                _logger.LogInformation($"Attempting to delete invoice with ID: {id}");
                var result = await _supabaseService.DeleteInvoiceAsync(id);
                
                // A false result is handled apart from an exception. It gets a warning and a fixed
                // message, while an exception passes its own message on to the user.
                if (result)
                {
                    _logger.LogInformation($"Successfully deleted invoice with ID: {id}");
                    TempData["SuccessMessage"] = "Invoice was successfully deleted.";
                    return RedirectToPage("./Index");
                }
                else
                {
                    _logger.LogWarning($"Failed to delete invoice with ID: {id}");
                    TempData["ErrorMessage"] = "Failed to delete the invoice. It may have already been deleted.";
                    return RedirectToPage("./Index");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting invoice with ID: {id}");
                TempData["ErrorMessage"] = "Error deleting invoice: " + ex.Message;
                return RedirectToPage("./Index");
            }
        }
    }
}
