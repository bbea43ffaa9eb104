/*
 * Sends a document to the Azure Form Recognizer prebuilt-document analysis service and returns the
 * text of its recognized lines. The single public method builds a POST whose JSON body is either
 * the base64 bytes of a file under the app's wwwroot folder, for inputs starting with "/", or the
 * remote URL itself, for inputs starting with "http". The request is authenticated by a
 * subscription key from the secrets manager. The service replies with an Operation-Location URL,
 * which is polled once a second until the status is succeeded or failed, or the poll limit passes.
 * On success the content of every line on every page is joined one per line, and each step is
 * logged and echoed to the console, with any exception logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Services
{
    /// <summary>
    /// Holds no state beyond three injected dependencies, so each extraction call is independent,
    /// and the endpoint and key are fetched anew on every call.
    /// </summary>
    public class AzureOcrService
    {
        /// <summary>
        /// Sends the initial analyze POST and every status poll.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly SecretsManager _secretsManager;
        private readonly ILogger<AzureOcrService> _logger;

        public AzureOcrService(HttpClient httpClient, SecretsManager secretsManager, ILogger<AzureOcrService> logger)
        {
            _httpClient = httpClient;
            _secretsManager = secretsManager;
            _logger = logger;
        }

        /// <summary>
        /// Returns the recognized line text joined with newlines, or an empty string when the
        /// result holds no lines. It throws on a bad input format, a path outside wwwroot, a
        /// missing or empty file, an HTTP error, a failed analysis or a timeout.
        /// </summary>
        public async Task<string> ExtractTextFromImageAsync(string imageUrl)
        {
            try
            {
                _logger.LogInformation($"Starting OCR text extraction for image: {imageUrl}");
                Console.WriteLine($"Starting OCR text extraction for image: {imageUrl}");

                var endpoint = _secretsManager.GetAzureOcrEndpoint();
                var apiKey = _secretsManager.GetAzureOcrApiKey();

                _logger.LogInformation($"Using Azure OCR endpoint: {endpoint}");
                Console.WriteLine($"Using Azure OCR endpoint: {endpoint}");

                // Ensure endpoint has correct format and API version
                endpoint = endpoint.TrimEnd('/');
                // Trimming first means an endpoint given with or without a trailing "/" yields the
                // same URL, with no double slash before "formrecognizer".
                var url = $"{endpoint}/formrecognizer/documentModels/prebuilt-document:analyze?api-version=2023-07-31";

                _logger.LogInformation($"Request URL: {url}");
                Console.WriteLine($"Request URL: {url}");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                // The key travels as a header on this message and must be added again to each poll
                // request below, since every poll is a new message.
                request.Headers.Add("Ocp-Apim-Subscription-Key", apiKey);

                // Handle local file path - either send content directly or use a placeholder URL
                if (imageUrl.StartsWith("/"))
                {
                    _logger.LogInformation($"Local file detected, sending file content directly");
                    Console.WriteLine($"Local file detected, sending file content directly");

                    try
                    {
                        // Read the file content
                        var webRoot = Path.GetFullPath(Directory.GetCurrentDirectory() + "/wwwroot");
                        // Example: imageUrl "/uploads/bill.png" with current directory "/app"
                        // gives webRoot "/app/wwwroot" and fullPath
                        // "/app/wwwroot/uploads/bill.png". GetFullPath resolves ".." segments
                        // before the check below, so the check compares the real location.
                        var fullPath = Path.GetFullPath(webRoot + imageUrl);
                        // The separator is appended before the prefix test so that a sibling
                        // folder such as "wwwroot2" does not pass as inside the web root. With
                        // imageUrl "/../x.txt" the full path resolves beside wwwroot and the check
                        // throws. That exception, like any other in this block, is logged below
                        // and rethrown, so no request goes out.
                        if (!fullPath.StartsWith(webRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            var error = $"File path is outside the web root: {imageUrl}";
                            _logger.LogError(error);
                            Console.WriteLine(error);
                            throw new UnauthorizedAccessException(error);
                        }
                        _logger.LogInformation($"Reading file from: {fullPath}");
                        Console.WriteLine($"Reading file from: {fullPath}");

                        // Checking existence first gives a FileNotFoundException whose message
                        // names the resolved path.
                        if (!File.Exists(fullPath))
                        {
                            var error = $"File not found at path: {fullPath}";
                            _logger.LogError(error);
                            Console.WriteLine(error);
                            throw new FileNotFoundException(error, fullPath);
                        }

                        var fileBytes = await File.ReadAllBytesAsync(fullPath);
                        // An empty file is not sent as an empty base64 body; it fails like a read
                        // failure.
                        if (fileBytes == null || fileBytes.Length == 0)
                        {
                            var error = $"File exists but is empty: {fullPath}";
                            _logger.LogError(error);
                            Console.WriteLine(error);
                            throw new InvalidDataException(error);
                        }
                        else
                        {
                            // Convert the file content to base64
                            string base64Content = Convert.ToBase64String(fileBytes);
                            // Serializing this anonymous object gives {"base64Source":"..."}, with
                            // the property name kept exactly as written.
                            var fileContent = new
                            {
                                base64Source = base64Content
                            };
                            var json = JsonSerializer.Serialize(fileContent);
                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                            _logger.LogInformation($"File read successfully, size: {fileBytes.Length} bytes, using base64 encoding");
                            Console.WriteLine($"File read successfully, size: {fileBytes.Length} bytes, using base64 encoding");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error reading local file: {ErrorMessage}", ex.Message);
                        Console.WriteLine($"Error reading local file: {ex.Message}");
                        // The file that could not be read is the user's document, so nothing else
                        // is analysed in its place.
                        throw;
                    }
                }
                else if (imageUrl.StartsWith("http"))
                {
                    // If it's a remote URL, use it directly
                    var urlContent = new
                    {
                        urlSource = imageUrl
                    };
                    var json = JsonSerializer.Serialize(urlContent);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    _logger.LogInformation($"Using remote URL for OCR: {imageUrl}");
                    Console.WriteLine($"Using remote URL for OCR: {imageUrl}");
                }
                else
                {
                    _logger.LogWarning($"Invalid image URL format: {imageUrl}");
                    Console.WriteLine($"Invalid image URL format: {imageUrl}");
                    // Input starting with neither "/" nor "http", such as a relative
                    // "uploads/x.png" or a drive path, is rejected before any request is sent.
                    throw new ArgumentException($"Invalid image URL format: {imageUrl}");
                }

                _logger.LogInformation("Sending request to Azure OCR API");
                Console.WriteLine("Sending request to Azure OCR API");

                // This call only starts the analysis; the outcome is read later from the URL in
                // the Operation-Location header.
                var response = await _httpClient.SendAsync(request);

                _logger.LogInformation($"Response status code: {response.StatusCode}");
                Console.WriteLine($"Response status code: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read and logged before EnsureSuccessStatusCode throws its
                    // HttpRequestException, because that exception carries the status but not the
                    // service's error text.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"OCR API error: {errorContent}");
                    Console.WriteLine($"OCR API error: {errorContent}");
                    response.EnsureSuccessStatusCode();
                }

                // GetValues throws InvalidOperationException when the header is absent, so the
                // check below catches only a header present with an empty first value. Either way,
                // the outer catch logs and rethrows.
                var operationLocation = response.Headers.GetValues("Operation-Location").FirstOrDefault();
                if (string.IsNullOrEmpty(operationLocation))
                {
                    var error = "Operation-Location header not found in the response";
                    _logger.LogError(error);
                    Console.WriteLine(error);
                    throw new Exception(error);
                }

                _logger.LogInformation($"Operation location: {operationLocation}");
                Console.WriteLine($"Operation location: {operationLocation}");

                // Implementation of polling logic
                bool isComplete = false;
                // Declared outside the loop so that the last parsed poll outlives the loop and its
                // analyzeResult can be read afterwards.
                JsonDocument? result = null;

                // Add a maximum retry count to prevent infinite loops
                int retryCount = 0;
                // Each poll is preceded by a one-second delay. The timeout check below fires only
                // once retryCount reaches 31 with the analysis still running, so polling can run
                // about 31 seconds plus request time.
                const int maxRetries = 30; // 30 seconds max polling time

                // The loop ends normally only on "succeeded". A failed analysis or a timeout
                // leaves it by throwing.
                while (!isComplete)
                {
                    // Wait between polls
                    await Task.Delay(1000);
                    retryCount++;

                    _logger.LogInformation($"Polling for result (attempt {retryCount})");
                    Console.WriteLine($"Polling for result (attempt {retryCount})");

                    // Get result
                    using var pollRequest = new HttpRequestMessage(HttpMethod.Get, operationLocation);
                    pollRequest.Headers.Add("Ocp-Apim-Subscription-Key", apiKey);

                    using var pollResponse = await _httpClient.SendAsync(pollRequest);
                    _logger.LogInformation($"Poll response status code: {pollResponse.StatusCode}");
                    Console.WriteLine($"Poll response status code: {pollResponse.StatusCode}");

                    if (!pollResponse.IsSuccessStatusCode)
                    {
                        var errorContent = await pollResponse.Content.ReadAsStringAsync();
                        _logger.LogError($"Polling error: {errorContent}");
                        Console.WriteLine($"Polling error: {errorContent}");
                        // As with the analyze call, any non-success poll ends the whole extraction
                        // instead of being retried.
                        pollResponse.EnsureSuccessStatusCode();
                    }

                    var json = await pollResponse.Content.ReadAsStringAsync();
                    // Only the first 100 characters are logged. Math.Min keeps Substring in range
                    // for shorter bodies; for example, a 40-character body logs all 40.
                    _logger.LogInformation($"Poll response: {json.Substring(0, Math.Min(100, json.Length))}...");
                    Console.WriteLine($"Poll response: {json.Substring(0, Math.Min(100, json.Length))}...");

                    // The previous poll's document is released before it is replaced.
                    result?.Dispose();
                    result = JsonDocument.Parse(json);
                    // GetProperty throws KeyNotFoundException if the body lacks "status". Any
                    // status other than "succeeded" or "failed" leaves isComplete false, so the
                    // loop polls again.
                    var status = result.RootElement.GetProperty("status").GetString();

                    _logger.LogInformation($"OCR status: {status}");
                    Console.WriteLine($"OCR status: {status}");

                    if (status == "succeeded" || status == "failed")
                    {
                        isComplete = true;
                        if (status == "failed")
                        {
                            // error.ToString() gives the raw JSON of the error object, so its code
                            // and message reach the exception text.
                            var errorInfo = result.RootElement.TryGetProperty("error", out var error)
                                ? error.ToString()
                                : "Unknown error";

                            // Disposed here because the throw skips the later release point.
                            result.Dispose();
                            _logger.LogError($"OCR processing failed: {errorInfo}");
                            Console.WriteLine($"OCR processing failed: {errorInfo}");
                            throw new Exception($"OCR processing failed: {errorInfo}");
                        }
                    }

                    // Check for timeout
                    if (!isComplete && retryCount > maxRetries)
                    {
                        result.Dispose();
                        var error = "OCR processing timed out after 30 polling attempts";
                        _logger.LogError(error);
                        Console.WriteLine(error);
                        throw new TimeoutException(error);
                    }
                }

                // Extract text from result
                if (result == null)
                {
                    var error = "Failed to get OCR result";
                    _logger.LogError(error);
                    Console.WriteLine(error);
                    throw new Exception(error);
                }

                _logger.LogInformation("Processing OCR results");
                Console.WriteLine("Processing OCR results");

                var textBuilder = new StringBuilder();

                // Reads analyzeResult.pages[].lines[].content. A missing level at any depth is
                // skipped, which yields an empty string rather than an error.
                if (result.RootElement.TryGetProperty("analyzeResult", out var analyzeResult))
                {
                    if (analyzeResult.TryGetProperty("pages", out var pages))
                    {
                        foreach (var page in pages.EnumerateArray())
                        {
                            if (page.TryGetProperty("lines", out var lines))
                            {
                                foreach (var line in lines.EnumerateArray())
                                {
                                    if (line.TryGetProperty("content", out var content))
                                    {
                                        // AppendLine adds Environment.NewLine after each line, so
                                        // pages follow one another in order with no extra
                                        // separator. A JSON null content adds only a newline,
                                        // while a non-string content makes GetString throw.
                                        textBuilder.AppendLine(content.GetString());
                                    }
                                }
                            }
                        }
                    }
                }

                // Every line has been read out of the result, so its document is released.
                result.Dispose();
                var extractedText = textBuilder.ToString();
                _logger.LogInformation($"Text extraction complete. Extracted {extractedText.Length} characters");
                Console.WriteLine($"Text extraction complete. Extracted {extractedText.Length} characters");

                // An empty result is returned, not thrown, so the caller gets "" and only a
                // warning is logged.
                if (extractedText.Length > 0)
                {
                    // Log a sample of the text for debugging
                    var sampleLength = Math.Min(extractedText.Length, 200);
                    _logger.LogInformation($"Sample of extracted text: {extractedText.Substring(0, sampleLength)}...");
                    Console.WriteLine($"Sample of extracted text: {extractedText.Substring(0, sampleLength)}...");
                }
                else
                {
                    _logger.LogWarning("No text was extracted from the document");
                    Console.WriteLine("No text was extracted from the document");
                }

                return extractedText;
            }
            catch (Exception ex)
            {
                // Exceptions from the local-file block were already logged there, so they appear
                // twice. The bare throw keeps the original exception type and stack trace for the
                // caller.
                _logger.LogError(ex, "Error extracting text: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR extracting text: {ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                throw;
            }
        }
    }
}
