/*
 * Turns raw invoice text into an Invoice by sending it to a chat-completions endpoint with a
 * prompt that asks for a fixed JSON shape, then mapping the model's reply field by field.
 * ExtractInvoiceDataAsync makes the whole trip. It checks the input, reads the key and base URL
 * from SecretsManager, posts the request and takes choices[0].message.content. It then cuts out
 * the outermost braces and fills the model through three private helpers. Each stage logs to both
 * the ILogger and the console. Failures are logged in an outer catch and rethrown with `throw;`,
 * so callers see the original exception type and stack.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Bill_Right_New.Models;
using Microsoft.Extensions.Configuration;
using Bill_Right_New.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Services
{
    public class OpenAIService
    {
        /// <summary>
        /// Shared client used only through SendAsync; the Authorization header goes on each request
        /// message, so the client's default headers are never changed here.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Key and endpoint are read from it on every call, not cached in the constructor.
        /// </summary>
        private readonly SecretsManager _secretsManager;
        private readonly ILogger<OpenAIService> _logger;
        
        public OpenAIService(
            HttpClient httpClient, 
            SecretsManager secretsManager,
            ILogger<OpenAIService> logger)
        {
            _httpClient = httpClient;
            _secretsManager = secretsManager;
            _logger = logger;
        }
        
        /// <summary>
        /// Returns a filled Invoice, or throws. Empty or null text gives ArgumentException and a
        /// non-success HTTP status gives HttpRequestException. A reply with no brace pair gives
        /// FormatException, and braces around text that is not JSON give JsonException. A response
        /// missing choices, message or content fails inside the JsonElement accessors.
        /// </summary>
        public async Task<Invoice> ExtractInvoiceDataAsync(string extractedText)
        {
            try {
                _logger.LogInformation("Starting OpenAI invoice data extraction");
                Console.WriteLine("Starting OpenAI invoice data extraction");
                
                // Validate input
                if (string.IsNullOrEmpty(extractedText))
                {
                    string errorMsg = "Extracted text is empty or null";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    throw new ArgumentException(errorMsg);
                }
                
                _logger.LogInformation($"Extracted text length: {extractedText.Length} characters");
                Console.WriteLine($"Extracted text length: {extractedText.Length} characters");
                
                // Log the first 200 characters of extracted text (for debugging)
                string textSample = extractedText.Length > 200 ? extractedText.Substring(0, 200) + "..." : extractedText;
                // The sample is capped at 200 characters plus "..." when longer; a 350-character
                // text logs its first 200 characters and the ellipsis.
                _logger.LogInformation("Text sample: " + textSample);
                Console.WriteLine("Text sample: " + textSample);
                
                // Get API key
                string apiKey = _secretsManager.GetOpenAIApiKey();
                _logger.LogInformation("Retrieved OpenAI API key");
                Console.WriteLine("Retrieved OpenAI API key");
                
                // Build OpenAI API request
                string url = _secretsManager.GetOpenAIEndpoint().TrimEnd('/') + "/v1/chat/completions";
                // TrimEnd strips every trailing slash before the path is added, so a base URL
                // ending in "/" or "//" still yields one separator. SecretsManager supplies a
                // default base when none is configured.
                _logger.LogInformation("OpenAI API URL: " + url);
                Console.WriteLine("OpenAI API URL: " + url);
                
                // Enhanced prompt with detailed line item extraction
                string prompt = "Extract the following information from this invoice text and format as JSON:\r\n" +
"Invoice Number\r\n" +
"Invoice Date\r\n" +
"Due Date\r\n" +
"Vendor Name\r\n" +
"Vendor Address\r\n" +
"Billing Address\r\n" +
"SubTotal\r\n" +
"Tax Amount\r\n" +
"Total Amount\r\n" +
"Currency\r\n" +
"Line Items (description, quantity, unit price, amount)\r\n" +
"\r\n" +
"Format the response as a valid JSON object with the following structure:\r\n" +
"{\r\n" +
"  \"invoiceNumber\": \"string\",\r\n" +
"  \"invoiceDate\": \"yyyy-MM-dd\",\r\n" +
"  \"dueDate\": \"yyyy-MM-dd\",\r\n" +
"  \"vendorName\": \"string\",\r\n" +
"  \"vendorAddress\": \"string\",\r\n" +
"  \"billingAddress\": \"string\",\r\n" +
"  \"subTotal\": number,\r\n" +
"  \"taxAmount\": number,\r\n" +
"  \"totalAmount\": number,\r\n" +
"  \"currency\": \"string\",\r\n" +
"  \"items\": [\r\n" +
"    {\r\n" +
"      \"description\": \"string\",\r\n" +
"      \"quantity\": number,\r\n" +
"      \"unitPrice\": number,\r\n" +
"      \"amount\": number\r\n" +
"    }\r\n" +
"  ]\r\n" +
"}\r\n" +
"\r\n" +
"The extracted text from the invoice is:\r\n" + extractedText;
                
                _logger.LogInformation("Created OpenAI prompt");
                Console.WriteLine("Created OpenAI prompt");
                
                // The anonymous object's member names become the JSON keys as written, which is
                // why max_tokens stays snake-case. The low temperature keeps replies close to
                // repeatable. The token cap limits reply length, and a reply cut off at that cap
                // can lose its closing brace and fail the brace check below.
                var requestBody = new
                {
                    model = "gpt-4o",
                    messages = new[]
                    {
                        new { role = "system", content = "You are an AI assistant that extracts structured data from invoice text." },
                        new { role = "user", content = prompt }
                    },
                    temperature = 0.1,
                    max_tokens = 2000
                };
                
                _logger.LogInformation($"Using OpenAI model: {requestBody.model}");
                Console.WriteLine($"Using OpenAI model: {requestBody.model}");
                
                // Serialize the request body
                var jsonRequestBody = JsonSerializer.Serialize(requestBody);
                _logger.LogInformation($"Request JSON length: {jsonRequestBody.Length} characters");
                Console.WriteLine($"Request JSON length: {jsonRequestBody.Length} characters");
                
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json")
                };
                
                // The key is sent as a bearer token on this request only.
                request.Headers.Add("Authorization", "Bearer " + apiKey);
                
                // Send request to OpenAI
                _logger.LogInformation("Sending request to OpenAI API");
                Console.WriteLine("Sending request to OpenAI API");
                var response = await _httpClient.SendAsync(request);
                
                _logger.LogInformation($"OpenAI API response status: {response.StatusCode}");
                Console.WriteLine($"OpenAI API response status: {response.StatusCode}");
                
                // Check if the response was successful
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read and logged first because EnsureSuccessStatusCode
                    // throws HttpRequestException without it; the outer catch then logs and
                    // rethrows that.
                    string errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"OpenAI API error: {errorContent}");
                    Console.WriteLine($"OpenAI API error: {errorContent}");
                    response.EnsureSuccessStatusCode(); // This will throw an exception
                }
                
                // Parse response
                string responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Received response from OpenAI ({responseContent.Length} characters)");
                Console.WriteLine($"Received response from OpenAI ({responseContent.Length} characters)");
                
                // Parse the OpenAI response to get the extracted JSON
                using var document = JsonDocument.Parse(responseContent);
                _logger.LogInformation("Parsed JSON response");
                Console.WriteLine("Parsed JSON response");
                
                // Only the first choice is used; the model's text is expected at
                // choices[0].message.content.
                string? contentString = document.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString();
                    
                _logger.LogInformation($"Extracted content from OpenAI response ({contentString.Length} characters)");
                Console.WriteLine($"Extracted content from OpenAI response ({contentString.Length} characters)");
                
                // Extract JSON from the content (if returned as text)
                int jsonStart = contentString.IndexOf('{');
                // Taking the first '{' and the last '}' drops any prose or code fences the model
                // wraps around the object. For example, "Here it is: ```json {...} ```" keeps just
                // the braced part.
                int jsonEnd = contentString.LastIndexOf('}');
                
                // Three cases reject the reply: no '{' at all, no '}' at all, or the last '}'
                // sitting before the first '{', as in "} text {".
                if (jsonStart == -1 || jsonEnd == -1 || jsonEnd <= jsonStart)
                {
                    string errorMsg = "Could not extract valid JSON from OpenAI response";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    _logger.LogError($"Response message: {contentString}");
                    Console.WriteLine($"Response message: {contentString}");
                    throw new FormatException(errorMsg);
                }
                
                // The length includes both braces. For "ab{x}c", start is 2 and end is 4, so the
                // length is 3 and the result is "{x}".
                string jsonContent = contentString.Substring(jsonStart, (jsonEnd - jsonStart) + 1);
                _logger.LogInformation($"Extracted JSON content ({jsonContent.Length} characters)");
                Console.WriteLine($"Extracted JSON content ({jsonContent.Length} characters)");
                _logger.LogInformation("JSON content: " + jsonContent);
                Console.WriteLine("JSON content: " + jsonContent);
                
                // Deserialize to Invoice model
                try
                {
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    
                    // Manually deserialize the JSON into our Invoice model
                    using var invoiceDocument = JsonDocument.Parse(jsonContent);
                    // Fields are mapped by hand, so a key that is missing or holds a non-string
                    // leaves the property null. Currency becomes "USD" in that case. Items starts
                    // empty, so a reply without an items array still gives a usable list with
                    // count 0.
                    var invoice = new Invoice
                    {
                        InvoiceNumber = GetStringProperty(invoiceDocument.RootElement, "invoiceNumber"),
                        VendorName = GetStringProperty(invoiceDocument.RootElement, "vendorName"),
                        VendorAddress = GetStringProperty(invoiceDocument.RootElement, "vendorAddress"),
                        BillingAddress = GetStringProperty(invoiceDocument.RootElement, "billingAddress"),
                        Currency = GetStringProperty(invoiceDocument.RootElement, "currency") ?? "USD",
                        Items = new List<InvoiceItem>()
                    };
                    
                    // Parse dates
                    if (TryParseDate(GetStringProperty(invoiceDocument.RootElement, "invoiceDate"), out DateTime invoiceDate))
                    {
                        invoice.InvoiceDate = invoiceDate;
                    }
                    
                    // As with invoiceDate, a missing or unparseable due date leaves the property
                    // unassigned instead of failing the extraction.
                    if (TryParseDate(GetStringProperty(invoiceDocument.RootElement, "dueDate"), out DateTime dueDate))
                    {
                        invoice.DueDate = dueDate;
                    }
                    
                    // Parse numeric values
                    if (TryGetDecimalProperty(invoiceDocument.RootElement, "subTotal", out decimal subTotal))
                    {
                        // SubTotal, TaxAmount and TotalAmount are each taken as given; nothing
                        // here checks that subtotal plus tax matches the total.
                        invoice.SubTotal = subTotal;
                    }
                    
                    if (TryGetDecimalProperty(invoiceDocument.RootElement, "taxAmount", out decimal taxAmount))
                    {
                        invoice.TaxAmount = taxAmount;
                    }
                    
                    if (TryGetDecimalProperty(invoiceDocument.RootElement, "totalAmount", out decimal totalAmount))
                    {
                        invoice.TotalAmount = totalAmount;
                    }
                    
                    // Parse line items
                    if (invoiceDocument.RootElement.TryGetProperty("items", out var itemsElement) && 
                        itemsElement.ValueKind == JsonValueKind.Array)
                    {
                        // Each element is read as an object. An element that is not an object
                        // makes TryGetProperty throw InvalidOperationException, which skips the
                        // JsonException handler and reaches the outer catch.
                        foreach (var item in itemsElement.EnumerateArray())
                        {
                            // A missing description becomes "" and a missing amount becomes 0.
                            // Amount is not derived from quantity times unit price.
                            var invoiceItem = new InvoiceItem
                            {
                                Description = GetStringProperty(item, "description") ?? "",
                                Amount = TryGetDecimalProperty(item, "amount", out decimal amount) ? amount : 0
                            };
                            
                            // Quantity and UnitPrice are only assigned when present and numeric;
                            // otherwise they keep whatever InvoiceItem initialises them to.
                            if (TryGetDecimalProperty(item, "quantity", out decimal quantity))
                            {
                                invoiceItem.Quantity = quantity;
                            }
                            
                            if (TryGetDecimalProperty(item, "unitPrice", out decimal unitPrice))
                            {
                                invoiceItem.UnitPrice = unitPrice;
                            }
                            
                            invoice.Items.Add(invoiceItem);
                        }
                    }
                    
                    _logger.LogInformation($"Successfully deserialized invoice data: Invoice #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}, Items: {invoice.Items?.Count ?? 0}");
                    Console.WriteLine($"Successfully deserialized invoice data: Invoice #{invoice.InvoiceNumber}, Vendor: {invoice.VendorName}, Items: {invoice.Items?.Count ?? 0}");
                    return invoice;
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // Catches a JsonException from parsing the braced substring, such as "{a}",
                    // and logs the offending text. The rethrow then reaches the outer catch, so
                    // such a failure is logged twice.
                    _logger.LogError(ex, "Error deserializing JSON: {ErrorMessage}", ex.Message);
                    Console.WriteLine($"Error deserializing JSON: {ex.Message}");
                    Console.WriteLine($"JSON content that failed deserialization: {jsonContent}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the try block ends here, including the ArgumentException
                // and FormatException thrown above. The exception and any inner message are logged
                // before the rethrow.
                _logger.LogError(ex, "Error extracting invoice data with OpenAI: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR extracting invoice data with OpenAI: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                throw; // Re-throw the exception after logging
            }
        }
        
        /// <summary>
        /// Returns a value only for JSON strings. A number such as invoiceNumber: 12345 or a null
        /// yields null, and so does an absent key.
        /// </summary>
        private string? GetStringProperty(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out JsonElement property) && property.ValueKind == JsonValueKind.String)
            {
                return property.GetString();
            }
            return null;
        }
        
        /// <summary>
        /// Accepts either a JSON number or a quoted number; booleans, objects, arrays and null
        /// return false. The out value is 0 whenever the result is false.
        /// </summary>
        private bool TryGetDecimalProperty(JsonElement element, string propertyName, out decimal value)
        {
            value = 0;
            
            if (element.TryGetProperty(propertyName, out JsonElement property))
            {
                if (property.ValueKind == JsonValueKind.Number)
                {
                    // TryGetDecimal returns false for a number too large or too precise for
                    // decimal, so such a field is treated as absent.
                    return property.TryGetDecimal(out value);
                }
                else if (property.ValueKind == JsonValueKind.String)
                {
                    // NumberStyles.Number allows signs, a decimal point and thousands separators,
                    // so "1,234.50" parses to 1234.50. It does not allow currency symbols, so
                    // "$12.00" returns false.
                    string? strValue = property.GetString();
                    // A quoted amount is read like a JSON number, with the dot as its decimal mark
                    // whatever the server's culture.
                    return decimal.TryParse(strValue, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Unlike the amounts, dates are parsed with the server's current culture. The prompt's
        /// yyyy-MM-dd form is read the same everywhere, but a reply with day and month digits in
        /// another order is read by the server's culture. On failure the out value is
        /// DateTime.MinValue.
        /// </summary>
        private bool TryParseDate(string? dateString, out DateTime date)
        {
            date = DateTime.MinValue;
            
            // GetStringProperty returns null for missing or non-string dates, and this check turns
            // that into false before any parsing.
            if (string.IsNullOrEmpty(dateString))
            {
                return false;
            }
            
            return DateTime.TryParse(dateString, out date);
        }
    }
}
