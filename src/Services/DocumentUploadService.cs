/*
 * Saves an uploaded form file under the web root's "uploads" folder and returns a site-relative
 * URL to the copy. It rejects a null or empty file and any extension outside a fixed list, creates
 * the folder when needed, and writes the bytes under a new GUID name that keeps the lowercased
 * extension. Each step is logged to both the injected logger and the console. Any exception,
 * including the validation errors thrown here, is logged once more in the catch block and rethrown
 * unchanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Bill_Right_New.Services
{
    public class DocumentUploadService
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<DocumentUploadService> _logger;

        /// <summary>
        /// The host environment supplies WebRootPath, which decides where files are written, so the
        /// storage location changes with the hosting setup rather than with this class.
        /// </summary>
        public DocumentUploadService(IWebHostEnvironment environment, ILogger<DocumentUploadService> logger)
        {
            _environment = environment;
            _logger = logger;
        }

        public async Task<string> UploadDocumentAsync(IFormFile file)
        {
            try
            {
                // The null-conditional operators let this log line run before the null check
                // below; a null file logs blank values instead of throwing here.
                _logger.LogInformation($"Starting file upload: Name={file?.FileName}, Size={file?.Length}");
                Console.WriteLine($"Starting file upload: Name={file?.FileName}, Size={file?.Length}");
                
                // A null file and a zero-byte file are both rejected with the same
                // ArgumentException, which the catch block logs again before rethrowing.
                if (file == null || file.Length == 0)
                {
                    string errorMsg = "File is empty or null";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    throw new ArgumentException(errorMsg);
                }

                // Validate file type
                string[] allowedExtensions = { ".pdf", ".jpg", ".jpeg", ".png" };
                // Only the part after the last dot counts and it is lowercased, so
                // "scan.final.PDF" yields ".pdf", while a name with no dot fails the list check
                // below.
                string extension = Path.GetExtension(file.FileName).ToLowerInvariant();
                _logger.LogInformation($"File extension: {extension}");
                Console.WriteLine($"File extension: {extension}");
                
                // The comparison is exact and case-sensitive, which works only because the
                // extension was lowercased above.
                if (!Array.Exists(allowedExtensions, ext => ext == extension))
                {
                    string errorMsg = $"File extension {extension} is not allowed. Allowed extensions are {string.Join(", ", allowedExtensions)}";
                    _logger.LogError(errorMsg);
                    Console.WriteLine(errorMsg);
                    throw new ArgumentException(errorMsg);
                }

                // Create uploads directory if it doesn't exist
                string uploadsDir = Path.Combine(_environment.WebRootPath, "uploads");
                _logger.LogInformation($"Upload directory: {uploadsDir}");
                Console.WriteLine($"Upload directory: {uploadsDir}");
                
                if (!Directory.Exists(uploadsDir))
                {
                    _logger.LogInformation("Creating uploads directory");
                    Console.WriteLine("Creating uploads directory");
                    Directory.CreateDirectory(uploadsDir);
                }

                // Generate unique filename
                string uniqueFileName = $"{Guid.NewGuid()}{extension}";
                // The client's file name never reaches the path; only the GUID and the already
                // checked extension do, so two uploads with the same name cannot collide.
                string filePath = Path.Combine(uploadsDir, uniqueFileName);
                
                _logger.LogInformation($"Saving file to: {filePath}");
                Console.WriteLine($"Saving file to: {filePath}");

                // Save file
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    // The using block disposes the stream before the existence check below, so the
                    // size read from disk reflects the completed write.
                    await file.CopyToAsync(stream);
                }

                // Verify file was saved
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    _logger.LogInformation($"File saved successfully. Size on disk: {fileInfo.Length} bytes");
                    Console.WriteLine($"File saved successfully. Size on disk: {fileInfo.Length} bytes");
                }
                else
                {
                    // A missing file only logs a warning; the URL below is still returned as if
                    // the save succeeded.
                    _logger.LogWarning("File was not found on disk after saving");
                    Console.WriteLine("File was not found on disk after saving");
                }

                // Return the relative URL for the file
                string relativeUrl = $"/uploads/{uniqueFileName}";
                _logger.LogInformation($"File upload complete. Relative URL: {relativeUrl}");
                Console.WriteLine($"File upload complete. Relative URL: {relativeUrl}");
                
                return relativeUrl;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error uploading document: {ErrorMessage}", ex.Message);
                Console.WriteLine($"ERROR uploading document: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                // A bare throw keeps the original stack trace, so callers see the
                // ArgumentException or I/O exception exactly as it was raised.
                throw;
            }
        }
    }
}
