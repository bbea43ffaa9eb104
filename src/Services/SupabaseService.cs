/*
 * Stores and retrieves invoices through the Supabase REST endpoint for the "invoices" table: one
 * insert, a full listing, a lookup by ID and a delete by ID. Each of the four operations builds
 * its request through CreateRequest, which reads the base URL and key from SecretsManager on every
 * call and attaches them as headers. Responses are parsed into Invoice objects with
 * case-insensitive property matching, and a null Items list is replaced by an empty one before an
 * invoice is returned. Save and both reads log and rethrow failures, while delete reports them as
 * false. Progress goes both to the logger and to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Bill_Right_New.Models;

namespace Bill_Right_New.Services
{
    public class SupabaseService
    {
        /// <summary>
        /// Auth headers are attached to each request in CreateRequest, not set on this client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read on every CreateRequest call rather than copied into fields here.
        /// </summary>
        private readonly SecretsManager _secretsManager;
        private readonly ILogger<SupabaseService> _logger;

        public SupabaseService(HttpClient httpClient, SecretsManager secretsManager, ILogger<SupabaseService> logger)
        {
            _httpClient = httpClient;
            _secretsManager = secretsManager;
            _logger = logger;
        }

        /// <summary>
        /// Joins the base URL and the endpoint with no separator; every endpoint passed in starts
        /// with "/", so the URL is expected without a trailing slash. A new message is built each
        /// time because an HttpRequestMessage can be sent only once.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            var supabaseUrl = _secretsManager.GetSupabaseUrl();
            var supabaseKey = _secretsManager.GetSupabaseKey();
            
            _logger.LogInformation($"Creating Supabase request: {method} {supabaseUrl}{endpoint}");
            Console.WriteLine($"Creating Supabase request: {method} {supabaseUrl}{endpoint}");
            
            var request = new HttpRequestMessage(method, $"{supabaseUrl}{endpoint}");
            // The key goes out both as the apikey header, which the Supabase gateway checks, and
            // as a bearer token, from which the REST layer takes the database role.
            request.Headers.Add("apikey", supabaseKey);
            request.Headers.Add("Authorization", $"Bearer {supabaseKey}");
            return request;
        }

        /// <summary>
        /// Inserts one row and returns the row the server sends back, not the object passed in, so
        /// the result reflects what the table stored. The body is a hand-built dictionary keyed by
        /// column name: SubTotal goes to "subtotal", TaxAmount to "tax" and TotalAmount to "total".
        /// Null strings become empty strings, a null Currency becomes "USD", and created_at is
        /// stamped with the current UTC time rather than taken from the invoice.
        /// </summary>
        public async Task<Invoice> SaveInvoiceAsync(Invoice invoice)
        {
            try
            {
                _logger.LogInformation($"Saving invoice to Supabase. Invoice: #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                Console.WriteLine($"Saving invoice to Supabase. Invoice: #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                
                var request = CreateRequest(HttpMethod.Post, "/rest/v1/invoices");
                
                // Create a simplified dictionary with serialized properties
                var invoiceData = new Dictionary<string, object>
                {
                    { "id", invoice.Id },
                    { "vendor_name", invoice.VendorName ?? string.Empty },
                    { "vendor_address", invoice.VendorAddress ?? string.Empty },
                    { "invoice_number", invoice.InvoiceNumber ?? string.Empty },
                    { "invoice_date", invoice.InvoiceDate },
                    { "due_date", invoice.DueDate },
                    { "subtotal", invoice.SubTotal },
                    { "tax", invoice.TaxAmount },
                    { "total", invoice.TotalAmount },
                    { "currency", invoice.Currency ?? "USD" },
                    { "billing_address", invoice.BillingAddress ?? string.Empty },
                    { "created_at", DateTime.UtcNow },
                };
                
                // Add line items directly if they exist
                if (invoice.Items != null && invoice.Items.Any())
                {
                    // With no naming policy, item keys keep their property names as declared
                    // instead of being converted to snake_case like the outer keys.
                    var serializeOptions = new JsonSerializerOptions
                    {
                        WriteIndented = false,
                        PropertyNamingPolicy = null // Keep original casing for nested objects
                    };
                    
                    var lineItemsJson = JsonSerializer.Serialize(invoice.Items, serializeOptions);
                    _logger.LogInformation($"Line items JSON: {lineItemsJson}");
                    Console.WriteLine($"Line items JSON: {lineItemsJson}");
                    
                    // Parse from JSON string into the JsonElement
                    var lineItemsElement = JsonSerializer.Deserialize<JsonElement>(lineItemsJson);
                    // The JSON text is parsed back into a JsonElement so that the outer Serialize
                    // embeds it as a nested array; storing the string itself would send one quoted
                    // JSON string. With no items, the line_items key is left out of the body
                    // entirely.
                    invoiceData["line_items"] = lineItemsElement;
                }
                
                // Indentation changes only whitespace; dictionary keys are written unchanged,
                // since no key naming policy is set.
                var serializedFullOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                
                // Log the exact JSON we're sending to Supabase
                var jsonContent = JsonSerializer.Serialize(invoiceData, serializedFullOptions);
                _logger.LogInformation($"Invoice JSON to be saved: {jsonContent}");
                Console.WriteLine($"Invoice JSON to be saved: {jsonContent}");
                
                request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                request.Content.Headers.ContentType.MediaType = "application/json";
                // Without return=representation the insert answers with an empty body, which would
                // fail to deserialize below. With it, PostgREST sends the created row back as a
                // one-element array.
                request.Headers.Add("Prefer", "return=representation"); // This ensures Supabase returns the created record

                _logger.LogInformation($"Sending Supabase save request");
                Console.WriteLine($"Sending Supabase save request to URL: {request.RequestUri?.ToString()}");
                // Only request headers are listed, not content headers, and the two that carry the
                // key are printed as "***".
                Console.WriteLine($"Headers: {string.Join(", ", request.Headers.Select(h => $"{h.Key}={(h.Key == "apikey" || h.Key == "Authorization" ? "***" : string.Join(",", h.Value))}"))}");
                
                var response = await _httpClient.SendAsync(request);
                _logger.LogInformation($"Supabase save response status: {response.StatusCode}");
                Console.WriteLine($"Supabase save response status: {response.StatusCode}");
                
                // On an error status the body is dumped and parsed only for diagnostics.
                // EnsureSuccessStatusCode then throws HttpRequestException, which the outer catch
                // logs and rethrows.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Supabase save error: {errorContent}");
                    Console.WriteLine($"Supabase save error: {errorContent}");
                    
                    // Print the inserted JSON content for debugging
                    Console.WriteLine("===== DEBUG - INVOICE JSON DUMP =====");
                    Console.WriteLine(jsonContent);
                    Console.WriteLine("===== END DEBUG JSON DUMP =====");
                    
                    // Try to parse the error for more details
                    try {
                        // Values come back as JsonElement. A body that is not a JSON object makes
                        // Deserialize throw, which only prints a note, so the throw below still
                        // happens.
                        var errorObj = JsonSerializer.Deserialize<Dictionary<string, object>>(errorContent);
                        if (errorObj != null) {
                            Console.WriteLine("=== DETAILED ERROR INFORMATION ===");
                            foreach (var kv in errorObj) {
                                Console.WriteLine($"Error field: {kv.Key}, value: {kv.Value}");
                            }
                            Console.WriteLine("=== END ERROR INFORMATION ===");
                        }
                    } catch (Exception ex) {
                        Console.WriteLine($"Could not parse error response: {ex.Message}");
                    }
                    
                    response.EnsureSuccessStatusCode();
                }
                
                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Supabase save response: {content}");
                Console.WriteLine($"Supabase save response: {content}");
                
                // Only JsonException is caught here, to print the raw body; other exceptions, such
                // as the null-result one below, go straight to the outer catch.
                try {
                    Console.WriteLine("Attempting to deserialize response...");
                    // Configure the JsonSerializer options to handle case differences
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    
                    Invoice? savedInvoice = null;
                    
                    // Check if the response is an array (PostgreSQL often returns arrays for insert operations)
                    if (content.TrimStart().StartsWith("["))
                    {
                        Console.WriteLine("Response is an array format, deserializing as array...");
                        
                        try
                        {
                            // Deserialize as a List<Invoice>
                            var invoiceList = JsonSerializer.Deserialize<List<Invoice>>(content, jsonOptions);
                            savedInvoice = invoiceList?.FirstOrDefault();
                            Console.WriteLine($"Successfully deserialized array with {invoiceList?.Count ?? 0} items");
                        }
                        catch (JsonException arrEx)
                        {
                            Console.WriteLine($"Error deserializing as array: {arrEx.Message}");
                            
                            // Try to parse and extract the object from the array manually
                            try {
                                // Find first { and last } to extract object JSON
                                int openBrace = content.IndexOf('{');
                                int closeBrace = content.LastIndexOf('}');
                                // Fallback: take the text from the first '{' to the last '}'. For
                                // a one-object array such as [{...}] this is exactly that object;
                                // with two objects it spans "{...},{...}", which fails to parse
                                // and is rethrown. If no braces are found, savedInvoice stays
                                // null.
                                if (openBrace >= 0 && closeBrace > openBrace)
                                {
                                    string objectJson = content.Substring(openBrace, closeBrace - openBrace + 1);
                                    // Math.Min keeps Substring in range when the object text is
                                    // shorter than 50 characters.
                                    Console.WriteLine($"Extracted object JSON: {objectJson.Substring(0, Math.Min(50, objectJson.Length))}...");
                                    
                                    savedInvoice = JsonSerializer.Deserialize<Invoice>(objectJson, jsonOptions);
                                    Console.WriteLine("Successfully deserialized extracted object");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error extracting/deserializing object from array: {ex.Message}");
                                // The rethrown exception reaches the JsonException handler below
                                // if it is one, and otherwise goes to the outer catch.
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Handle response as direct object
                        Console.WriteLine("Response is a single object format, deserializing as object...");
                        savedInvoice = JsonSerializer.Deserialize<Invoice>(content, jsonOptions);
                    }
                    
                    // Reached by an empty array, a literal null body or a fallback that found no
                    // braces. The plain Exception thrown here skips the JsonException handler and
                    // is logged and rethrown by the outer catch.
                    if (savedInvoice == null)
                    {
                        var errorMessage = "Deserialized invoice from Supabase is null";
                        _logger.LogError(errorMessage);
                        Console.WriteLine(errorMessage);
                        throw new Exception(errorMessage);
                    }
                    
                    // Ensure Items is not null
                    if (savedInvoice.Items == null)
                    {
                        // Callers can then iterate Items without a null check.
                        savedInvoice.Items = new List<InvoiceItem>();
                    }
                    
                    _logger.LogInformation($"Invoice saved successfully with ID: {savedInvoice.Id}");
                    Console.WriteLine($"Invoice saved successfully with ID: {savedInvoice.Id}");
                    return savedInvoice;
                }
                catch (JsonException ex)
                {
                    // The raw body is printed before rethrowing, and the outer catch then logs
                    // this exception again.
                    _logger.LogError(ex, "Error deserializing Supabase response: {ErrorMessage}", ex.Message);
                    Console.WriteLine($"Error deserializing Supabase response: {ex.Message}");
                    Console.WriteLine($"Response content: {content}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving invoice to Supabase: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR saving invoice to Supabase: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Log additional information about the inner exception
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                
                // A plain throw keeps the original stack trace; the caller sees the
                // HttpRequestException, JsonException or Exception raised above.
                throw;
            }
        }

        /// <summary>
        /// Fetches every column of every row with no filter, order or paging, so the list holds
        /// whatever the server returns in one response. An empty table gives an empty list, while
        /// an error status or an unparseable body is logged and rethrown.
        /// </summary>
        public async Task<List<Invoice>> GetInvoicesAsync()
        {
            try
            {
                _logger.LogInformation("Getting all invoices from Supabase");
                Console.WriteLine("Getting all invoices from Supabase");
                
                var request = CreateRequest(HttpMethod.Get, "/rest/v1/invoices?select=*");
                var response = await _httpClient.SendAsync(request);
                _logger.LogInformation($"Supabase get invoices response status: {response.StatusCode}");
                Console.WriteLine($"Supabase get invoices response status: {response.StatusCode}");
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Supabase get invoices error: {errorContent}");
                    Console.WriteLine($"Supabase get invoices error: {errorContent}");
                    response.EnsureSuccessStatusCode();
                }
                
                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Supabase get invoices response length: {content.Length} characters");
                Console.WriteLine($"Supabase get invoices response length: {content.Length} characters");
                // Matching ignores case only, so "id" fills Id; an underscored key fills a
                // property only if that property's JSON name matches it.
                var invoices = JsonSerializer.Deserialize<List<Invoice>>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
                // Ensure Items is not null for all invoices
                if (invoices != null)
                {
                    foreach (var invoice in invoices)
                    {
                        if (invoice.Items == null)
                        {
                            invoice.Items = new List<InvoiceItem>();
                        }
                    }
                }
                
                _logger.LogInformation($"Retrieved {invoices?.Count ?? 0} invoices from Supabase");
                Console.WriteLine($"Retrieved {invoices?.Count ?? 0} invoices from Supabase");
                // A literal null body deserializes to null and becomes an empty list here.
                return invoices ?? new List<Invoice>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting invoices from Supabase: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR getting invoices from Supabase: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Log additional information about the inner exception
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Filters with PostgREST's eq operator; the Guid prints in hyphenated form, so it needs no
        /// URL encoding. The server answers with an array even for one match, hence the list and
        /// FirstOrDefault. No match returns null, but error statuses and bad JSON still throw.
        /// </summary>
        public async Task<Invoice?> GetInvoiceByIdAsync(Guid id)
        {
            try
            {
                _logger.LogInformation($"Getting invoice from Supabase with ID: {id}");
                Console.WriteLine($"Getting invoice from Supabase with ID: {id}");
                
                var request = CreateRequest(HttpMethod.Get, $"/rest/v1/invoices?id=eq.{id}&select=*");
                var response = await _httpClient.SendAsync(request);
                _logger.LogInformation($"Supabase get invoice response status: {response.StatusCode}");
                Console.WriteLine($"Supabase get invoice response status: {response.StatusCode}");
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Supabase get invoice error: {errorContent}");
                    Console.WriteLine($"Supabase get invoice error: {errorContent}");
                    response.EnsureSuccessStatusCode();
                }
                
                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Supabase get invoice response: {content}");
                Console.WriteLine($"Supabase get invoice response: {content}");
                var invoices = JsonSerializer.Deserialize<List<Invoice>>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var invoice = invoices?.FirstOrDefault();
                
                if (invoice == null)
                {
                    _logger.LogWarning($"Invoice with ID {id} not found in Supabase");
                    Console.WriteLine($"Invoice with ID {id} not found in Supabase");
                }
                else
                {
                    if (invoice.Items == null)
                    {
                        invoice.Items = new List<InvoiceItem>();
                    }
                    
                    _logger.LogInformation($"Retrieved invoice: #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                    Console.WriteLine($"Retrieved invoice: #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}");
                }
                
                return invoice;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting invoice from Supabase: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR getting invoice from Supabase: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Log additional information about the inner exception
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Returns true for any success status, and that includes a filter that matched no row, so
        /// true does not prove an invoice existed. Error statuses and every exception, including
        /// network failures, yield false instead of throwing, unlike the other methods.
        /// </summary>
        public async Task<bool> DeleteInvoiceAsync(Guid id)
        {
            try
            {
                _logger.LogInformation($"Deleting invoice from Supabase with ID: {id}");
                Console.WriteLine($"Deleting invoice from Supabase with ID: {id}");
                
                // No Prefer header is sent, and the response body is never read on success.
                var request = CreateRequest(HttpMethod.Delete, $"/rest/v1/invoices?id=eq.{id}");
                
                _logger.LogInformation($"Sending Supabase delete request");
                Console.WriteLine($"Sending Supabase delete request to URL: {request.RequestUri?.ToString()}");
                
                var response = await _httpClient.SendAsync(request);
                _logger.LogInformation($"Supabase delete response status: {response.StatusCode}");
                Console.WriteLine($"Supabase delete response status: {response.StatusCode}");
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Supabase delete error: {errorContent}");
                    Console.WriteLine($"Supabase delete error: {errorContent}");
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting invoice from Supabase: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR deleting invoice from Supabase: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Log additional information about the inner exception
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                
                return false;
            }
        }
    }
} 
