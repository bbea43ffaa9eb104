using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Services
{
    /// <summary>
    /// Sends an invoice image to the Azure Computer Vision Read API, polls until the read operation
    /// finishes, then picks a company name and a total amount out of the recognised lines.
    /// </summary>
    public class ComputerVisionService
    {
        private readonly HttpClient _httpClient;
        private readonly SecretsManager _secretsManager;
        private readonly ILogger<ComputerVisionService> _logger;

        public ComputerVisionService(HttpClient httpClient, SecretsManager secretsManager, ILogger<ComputerVisionService> logger)
        {
            _httpClient = httpClient;
            _secretsManager = secretsManager;
            _logger = logger;
        }

        /// <summary>
        /// Returns a dictionary that can hold only the keys "company_name" and "total_amount".
        /// Either key may be missing, and the dictionary is empty when nothing matches. Every
        /// failure is logged and rethrown, never swallowed.
        /// </summary>
        public async Task<Dictionary<string, string>> ExtractCriticalFieldsAsync(string imageUrl)
        {
            try
            {
                _logger.LogInformation($"Starting Computer Vision backup processing for image: {imageUrl}");
                Console.WriteLine($"Starting Computer Vision backup processing for image: {imageUrl}");

                string endpoint = _secretsManager.GetAzureComputerVisionEndpoint();
                string apiKey = _secretsManager.GetAzureComputerVisionApiKey();

                _logger.LogInformation($"Using Azure Computer Vision endpoint: {endpoint}");
                Console.WriteLine($"Using Azure Computer Vision endpoint: {endpoint}");

                // Clean endpoint URL to avoid double slashes
                endpoint = endpoint.TrimEnd('/');
                string requestUrl = $"{endpoint}/vision/v3.1/read/analyze";

                _logger.LogInformation($"Request URL: {requestUrl}");
                Console.WriteLine($"Request URL: {requestUrl}");

                // Create the request
                var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
                request.Headers.Add("Ocp-Apim-Subscription-Key", apiKey);

                // Check if the image is a local file URL
                if (imageUrl.StartsWith("/"))
                {
                    _logger.LogInformation("Local file detected, sending file content directly");
                    Console.WriteLine("Local file detected, sending file content directly");

                    // Read the file and send its content directly
                    try
                    {
                        // We need the physical file path in the server
                        string filePath = Directory.GetCurrentDirectory() + "/wwwroot" + imageUrl;
                        _logger.LogInformation($"Reading file from: {filePath}");
                        Console.WriteLine($"Reading file from: {filePath}");

                        if (!System.IO.File.Exists(filePath))
                        {
                            string errorMsg = $"File not found at path: {filePath}";
                            _logger.LogError(errorMsg);
                            Console.WriteLine(errorMsg);
                            throw new FileNotFoundException(errorMsg, filePath);
                        }

                        byte[] fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                        request.Content = new ByteArrayContent(fileBytes);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error reading local file: {ErrorMessage}", ex.Message);
                        Console.WriteLine($"Error reading local file: {ex.Message}");
                        // This rethrows to the outer catch, so the same failure is logged a second
                        // time there.
                        throw;
                    }
                }
                else if (imageUrl.StartsWith("http"))
                {
                    // This is a remote URL, send it directly
                    var requestBody = new { url = imageUrl };
                    var json = JsonSerializer.Serialize(requestBody);

                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    _logger.LogInformation($"Using remote URL for Computer Vision: {imageUrl}");
                    Console.WriteLine($"Using remote URL for Computer Vision: {imageUrl}");
                }
                else
                {
                    _logger.LogWarning($"Invalid image URL format: {imageUrl}");
                    Console.WriteLine($"Invalid image URL format: {imageUrl}");
                    throw new ArgumentException($"Invalid image URL format: {imageUrl}");
                }

                // Send the request
                _logger.LogInformation("Sending request to Azure Computer Vision API");
                Console.WriteLine("Sending request to Azure Computer Vision API");

                var response = await _httpClient.SendAsync(request);
                _logger.LogInformation($"Response status code: {response.StatusCode}");
                Console.WriteLine($"Response status code: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Computer Vision API error: {errorBody}");
                    Console.WriteLine($"Computer Vision API error: {errorBody}");
                    response.EnsureSuccessStatusCode(); // This will throw an exception
                }

                // Get the operation location from the response headers
                string operationLocation = response.Headers.GetValues("Operation-Location").FirstOrDefault();

                if (string.IsNullOrEmpty(operationLocation))
                {
                    string errorMsg = "Operation-Location header not found in the response";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    throw new Exception(errorMsg);
                }

                _logger.LogInformation($"Operation location: {operationLocation}");
                Console.WriteLine($"Operation location: {operationLocation}");

                // Poll until the operation is complete
                bool isOperationComplete = false;
                JsonDocument resultDocument = null;
                int pollingAttempts = 0;

                // The loop sends at most 31 polls, about 31 seconds plus request time. The count
                // check runs only after a non-terminal status, so attempt 31 is the last one tried
                // before the timeout exception.
                while (!isOperationComplete)
                {
                    pollingAttempts++;

                    // The wait comes before each poll, so even the first status check starts one
                    // second after submission.
                    await Task.Delay(1000); // Wait before polling

                    _logger.LogInformation($"Polling for result (attempt {pollingAttempts})");
                    Console.WriteLine($"Polling for result (attempt {pollingAttempts})");

                    using var resultRequest = new HttpRequestMessage(HttpMethod.Get, operationLocation);
                    // The operation URL needs the same subscription key as the submit call.
                    resultRequest.Headers.Add("Ocp-Apim-Subscription-Key", apiKey);

                    using var resultResponse = await _httpClient.SendAsync(resultRequest);
                    _logger.LogInformation($"Poll response status code: {resultResponse.StatusCode}");
                    Console.WriteLine($"Poll response status code: {resultResponse.StatusCode}");

                    if (!resultResponse.IsSuccessStatusCode)
                    {
                        string errorBody = await resultResponse.Content.ReadAsStringAsync();
                        _logger.LogError($"Polling error: {errorBody}");
                        Console.WriteLine($"Polling error: {errorBody}");
                        resultResponse.EnsureSuccessStatusCode(); // This will throw an exception
                    }

                    string resultJson = await resultResponse.Content.ReadAsStringAsync();
                    // Only the first 100 characters are logged. Math.Min keeps Substring in range
                    // for shorter bodies.
                    _logger.LogInformation($"Poll response: {resultJson.Substring(0, Math.Min(100, resultJson.Length))}...");
                    Console.WriteLine($"Poll response: {resultJson.Substring(0, Math.Min(100, resultJson.Length))}...");

                    // The previous poll's document is released before it is replaced.
                    resultDocument?.Dispose();
                    resultDocument = JsonDocument.Parse(resultJson);

                    string status = resultDocument.RootElement.GetProperty("status").GetString();
                    _logger.LogInformation($"Computer Vision status: {status}");
                    Console.WriteLine($"Computer Vision status: {status}");

                    // Only these two statuses end the loop. Any other value, such as a queued or
                    // running status, leads to another poll.
                    if (status == "succeeded" || status == "failed")
                    {
                        isOperationComplete = true;

                        if (status == "failed")
                        {
                            var error = (resultDocument.RootElement.TryGetProperty("error", out var errorElement))
                                ? errorElement.ToString()
                                : "Unknown error";

                            resultDocument.Dispose();
                            _logger.LogError($"Computer Vision processing failed: {error}");
                            Console.WriteLine($"Computer Vision processing failed: {error}");
                            throw new Exception($"Computer Vision processing failed: {error}");
                        }
                    }
                    else
                    {
                        // If we've been polling for too long (e.g., 30 seconds), give up
                        if (pollingAttempts > 30)
                        {
                            resultDocument.Dispose();
                            string timeoutMsg = "Computer Vision processing timed out after 30 polling attempts";
                            _logger.LogError(timeoutMsg);
                            Console.WriteLine(timeoutMsg);
                            throw new TimeoutException(timeoutMsg);
                        }
                    }
                }

                if (resultDocument == null)
                {
                    string errorMsg = "Failed to get Computer Vision result";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    throw new Exception(errorMsg);
                }

                // Process the result to find critical fields
                _logger.LogInformation("Processing Computer Vision results to find critical fields");
                Console.WriteLine("Processing Computer Vision results to find critical fields");

                // Each key is set at most once. Lines are scanned in service order, page by page
                // and top to bottom, so the earliest qualifying line wins.
                var criticalFields = new Dictionary<string, string>();
                var allTextLines = new StringBuilder();

                // Extract all text from the Computer Vision result
                if (resultDocument.RootElement.TryGetProperty("analyzeResult", out var analyzeResult) &&
                    analyzeResult.TryGetProperty("readResults", out var readResults))
                {
                    foreach (var readResult in readResults.EnumerateArray())
                    {
                        if (readResult.TryGetProperty("lines", out var lines))
                        {
                            foreach (var line in lines.EnumerateArray())
                            {
                                if (line.TryGetProperty("text", out var textElement))
                                {
                                    var text = textElement.GetString();
                                    // Every line is collected, matched or not, so the fallback
                                    // guesses below can search the full text.
                                    allTextLines.AppendLine(text);

                                    // Check for potential company name
                                    if (!criticalFields.ContainsKey("company_name"))
                                    {
                                        // GetProperty throws if a line has no boundingBox, and the
                                        // outer catch then aborts the whole extraction.
                                        var boundingBox = line.GetProperty("boundingBox");
                                        if (boundingBox.GetArrayLength() > 0)  // Having a bounding box is good enough
                                        {
                                            // Look for lines that might be company names (all caps or title case)
                                            if (IsLikelyCompanyName(text))
                                            {
                                                criticalFields["company_name"] = text;
                                                _logger.LogInformation($"Found potential company name: {text}");
                                                Console.WriteLine($"Found potential company name: {text}");
                                            }
                                        }
                                    }

                                    // Check for total amount
                                    if (!criticalFields.ContainsKey("total_amount"))
                                    {
                                        // A line matches if "total" appears anywhere in it, even
                                        // inside a longer word, so the first matching line from
                                        // the top decides the value. Later lines are never
                                        // compared. A subtotal line is not the total and is
                                        // passed over.
                                        if ((text.Contains("total", StringComparison.OrdinalIgnoreCase) &&
                                             !Regex.IsMatch(text, @"sub[\s-]?total", RegexOptions.IgnoreCase)) ||
                                            text.Contains("amount due", StringComparison.OrdinalIgnoreCase) ||
                                            text.Contains("amount payable", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var amount = ExtractAmount(text);
                                            if (!string.IsNullOrEmpty(amount))
                                            {
                                                criticalFields["total_amount"] = amount;
                                                _logger.LogInformation($"Found potential total amount: {amount}");
                                                Console.WriteLine($"Found potential total amount: {amount}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Every line has been read out of the result, so its document is released.
                resultDocument.Dispose();

                // If we still don't have company name, make an educated guess from the full text
                if (!criticalFields.ContainsKey("company_name"))
                {
                    // This fallback reuses the company-name test on the first five non-blank
                    // lines. In practice it finds something only if the per-line pass skipped a
                    // line, for example one without a bounding box entry.
                    var fullText = allTextLines.ToString();
                    var potentialName = GuessCompanyName(fullText);
                    if (!string.IsNullOrEmpty(potentialName))
                    {
                        criticalFields["company_name"] = potentialName;
                        _logger.LogInformation($"Guessed company name: {potentialName}");
                        Console.WriteLine($"Guessed company name: {potentialName}");
                    }
                }

                // If we still don't have total amount, make an educated guess from the full text
                if (!criticalFields.ContainsKey("total_amount"))
                {
                    var fullText = allTextLines.ToString();
                    var potentialAmount = GuessTotalAmount(fullText);
                    if (!string.IsNullOrEmpty(potentialAmount))
                    {
                        criticalFields["total_amount"] = potentialAmount;
                        _logger.LogInformation($"Guessed total amount: {potentialAmount}");
                        Console.WriteLine($"Guessed total amount: {potentialAmount}");
                    }
                }

                foreach (var field in criticalFields)
                {
                    _logger.LogInformation($"Extracted critical field: {field.Key} = {field.Value}");
                    Console.WriteLine($"Extracted critical field: {field.Key} = {field.Value}");
                }

                return criticalFields;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error extracting critical fields with Computer Vision: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR extracting critical fields with Computer Vision: {ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Accepts text 3 to 50 characters long that does not start with a digit and is either all
        /// caps with at least one letter or has every space-separated word starting with an
        /// uppercase letter or a non-letter. "ACME LTD" and "Blue Sky Co." pass, while "Invoice no
        /// 5" fails on "no". A double space produces an empty word, which fails the title-case
        /// test.
        /// </summary>
        private bool IsLikelyCompanyName(string text)
        {
            // Simple heuristic: text is likely a company name if it's all caps or starts with capital letters
            if (string.IsNullOrWhiteSpace(text) || text.Length > 50 || text.Length < 3)
                return false;

            // If text starts with a digit, it's probably not a company name
            if (char.IsDigit(text[0]))
                return false;

            // Check if it's all uppercase (common for company headers)
            bool isAllCaps = text.ToUpper() == text && text.Any(char.IsLetter);

            // Check if it starts with capital letters (Title Case)
            bool isTitleCase = text.Split(' ').All(word =>
                word.Length > 0 && (char.IsUpper(word[0]) || !char.IsLetter(word[0])));

            return isAllCaps || isTitleCase;
        }

        /// <summary>
        /// Currency symbols are tried in the fixed order $, €, £, ¥. The first symbol found takes
        /// the digits, commas and dots that follow it, after trimming spaces, and returns them with
        /// the symbol. For example, "Total: $ 1,234.50 USD" gives "$1,234.50". With no symbol, the
        /// first space-separated word containing a dot that parses as a decimal, the dot being the
        /// decimal mark in any culture, is returned with two places, so "12.5" becomes "12.50".
        /// Returns null when neither matches.
        /// </summary>
        private string ExtractAmount(string text)
        {
            // Look for currencies or decimal numbers
            var currencyIndicators = new[] { "$", "€", "£", "¥" };
            foreach (var indicator in currencyIndicators)
            {
                int index = text.IndexOf(indicator);
                if (index >= 0)
                {
                    // Extract the number after the currency symbol
                    string potentialAmount = text.Substring(index + 1).Trim();
                    // The digits must follow the symbol directly once spaces are trimmed. "$USD
                    // 10" yields an empty string, and the search moves on to the next symbol.
                    string amount = new string(potentialAmount.TakeWhile(c => char.IsDigit(c) || c == ',' || c == '.').ToArray());
                    if (!string.IsNullOrEmpty(amount))
                    {
                        return indicator + amount;
                    }
                }
            }

            // Try to find decimal numbers
            var words = text.Split(' ');
            foreach (var word in words)
            {
                // Attached punctuation such as "12.50," makes the parse fail, so that word is
                // skipped.
                if (word.Contains('.') && decimal.TryParse(word, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                {
                    return value.ToString("0.00", CultureInfo.InvariantCulture);
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at the first five non-blank, trimmed lines and returns the first one that
        /// passes IsLikelyCompanyName, or null.
        /// </summary>
        private string GuessCompanyName(string fullText)
        {
            // Split the text into lines
            var lines = fullText.Split('\n').Select(line => line.Trim()).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();

            // The company name is likely to be in the first few lines
            var topLines = lines.Take(5).ToList();

            foreach (var line in topLines)
            {
                if (IsLikelyCompanyName(line))
                {
                    return line;
                }
            }

            return null;
        }

        /// <summary>
        /// Labels are tried in array order, and every line is checked for each label before moving
        /// to the next. "total amount" anywhere in the text therefore beats an earlier "amount due"
        /// line. The first line with both a label and an extractable amount wins.
        /// </summary>
        private string GuessTotalAmount(string fullText)
        {
            // Look for common total labels
            var totalIndicators = new[] { "total amount", "amount due", "total due", "balance due", "total payable", "amount payable", "please pay", "payment due" };

            // The text was built with AppendLine, so it ends in a newline and splitting leaves an
            // empty last element. On platforms with "\r\n" line ends, each line keeps a trailing
            // '\r', which Contains and ExtractAmount tolerate.
            var lines = fullText.Split('\n');

            foreach (var indicator in totalIndicators)
            {
                foreach (var line in lines)
                {
                    if (line.Contains(indicator, StringComparison.OrdinalIgnoreCase))
                    {
                        var amount = ExtractAmount(line);
                        if (!string.IsNullOrEmpty(amount))
                        {
                            return amount;
                        }
                    }
                }
            }

            // Try to find a currency amount in the last lines of the document
            var bottomLines = lines.Reverse().Take(10).ToList();
            // The last ten split elements are scanned from the bottom up. One of them is the empty
            // trailing element, so only nine text lines are actually checked.
            foreach (var line in bottomLines)
            {
                // Lines without a currency symbol are skipped here, so the decimal-number fallback
                // in ExtractAmount never decides this pass.
                if (line.Contains('$') || line.Contains('€') || line.Contains('£') || line.Contains('¥'))
                {
                    var amount = ExtractAmount(line);
                    if (!string.IsNullOrEmpty(amount))
                    {
                        return amount;
                    }
                }
            }

            return null;
        }
    }
}
