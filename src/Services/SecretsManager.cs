using Microsoft.Extensions.Configuration;

namespace Bill_Right_New.Services
{
    /// <summary>
    /// Resolves service keys and endpoints from IConfiguration. Each getter tries a preferred key
    /// and then two fallbacks, and throws ApplicationException when none yields a non-empty value,
    /// so a missing setting fails at the call site instead of producing an empty credential.
    /// </summary>
    public class SecretsManager
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<SecretsManager> _logger;
        private readonly bool _isDevelopment;

        public SecretsManager(IConfiguration configuration, ILogger<SecretsManager> logger, IWebHostEnvironment env)
        {
            _configuration = configuration;
            _logger = logger;
            // Captured once at construction; the getters shown here never read it.
            _isDevelopment = env.IsDevelopment();
        }

        public string GetAzureOcrApiKey()
        {
            // First try to get from configuration with the ApiKeys prefix (our new format)
            string? key = _configuration["ApiKeys:AzureOcr"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(key))
            {
                // An empty first fallback is passed over for the second, like a missing one.
                key = _configuration["AZURE_FORM_RECOGNIZER_KEY"] is { Length: > 0 } fallback ? fallback : _configuration["Azure:FormRecognizer:Key"];
            }
            
            if (string.IsNullOrEmpty(key))
            {
                _logger.LogError("Azure OCR API Key is missing");
                // ApplicationException carries no value, only the name of the missing setting, so
                // the log and message give nothing away.
                throw new ApplicationException("Azure OCR API Key is not configured. Please set this in your environment variables or configuration.");
            }
            
            return key;
        }

        public string GetAzureOcrEndpoint()
        {
            // First try the configured ApiKeys section (our new format)
            string? endpoint = _configuration["ApiKeys:AzureOcrEndpoint"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = _configuration["AZURE_FORM_RECOGNIZER_ENDPOINT"] is { Length: > 0 } fallback ? fallback : _configuration["Azure:FormRecognizer:Endpoint"];
            }
            
            if (string.IsNullOrEmpty(endpoint))
            {
                _logger.LogError("Azure OCR Endpoint is missing");
                throw new ApplicationException("Azure OCR Endpoint is not configured. Please set this in your environment variables or configuration.");
            }
            
            return endpoint;
        }

        public string GetAzureComputerVisionApiKey()
        {
            // First try to get from configuration with the ApiKeys prefix (our new format)
            string? key = _configuration["ApiKeys:AzureComputerVision"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(key))
            {
                key = _configuration["AZURE_COMPUTER_VISION_KEY"] is { Length: > 0 } fallback ? fallback : _configuration["Azure:ComputerVision:Key"];
            }
            
            if (string.IsNullOrEmpty(key))
            {
                _logger.LogError("Azure Computer Vision API Key is missing");
                throw new ApplicationException("Azure Computer Vision API Key is not configured. Please set this in your environment variables or configuration.");
            }
            
            return key;
        }

        public string GetAzureComputerVisionEndpoint()
        {
            // First try the configured ApiKeys section (our new format)
            string? endpoint = _configuration["ApiKeys:AzureComputerVisionEndpoint"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = _configuration["AZURE_COMPUTER_VISION_ENDPOINT"] is { Length: > 0 } fallback ? fallback : _configuration["Azure:ComputerVision:Endpoint"];
            }
            
            if (string.IsNullOrEmpty(endpoint))
            {
                _logger.LogError("Azure Computer Vision Endpoint is missing");
                throw new ApplicationException("Azure Computer Vision Endpoint is not configured. Please set this in your environment variables or configuration.");
            }
            
            return endpoint;
        }

        public string GetOpenAIApiKey()
        {
            // First try to get from configuration with the ApiKeys prefix (our new format)
            string? key = _configuration["ApiKeys:OpenAI"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(key))
            {
                // OPENAI_API_KEY is a flat key, so it matches an environment variable of that name
                // when environment variables are a configuration source; the colon forms match
                // nested JSON sections.
                key = _configuration["OPENAI_API_KEY"] is { Length: > 0 } fallback ? fallback : _configuration["OpenAI:ApiKey"];
            }
            
            if (string.IsNullOrEmpty(key))
            {
                _logger.LogError("OpenAI API Key is missing");
                throw new ApplicationException("OpenAI API Key is not configured. Please set this in your environment variables or configuration.");
            }
            
            return key;
        }

        /// <summary>
        /// The chat service's base URL, to which "/v1/chat/completions" is added. Unlike the other
        /// getters this one does not throw: with no setting the hosted service's URL is used.
        /// </summary>
        public string GetOpenAIEndpoint()
        {
            // First try the configured ApiKeys section (our new format)
            string? endpoint = _configuration["ApiKeys:OpenAIEndpoint"];

            // If not found, try alternative formats
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = _configuration["OPENAI_ENDPOINT"] is { Length: > 0 } fallback ? fallback : _configuration["OpenAI:Endpoint"];
            }

            return string.IsNullOrEmpty(endpoint) ? "https://api.openai.com" : endpoint;
        }

        public string GetSupabaseUrl()
        {
            // First check the configured Supabase section
            string? url = _configuration["Supabase:Url"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(url))
            {
                // The NEXT_PUBLIC_ name is tried before SUPABASE_URL, so when both are set the
                // first one wins.
                url = _configuration["NEXT_PUBLIC_SUPABASE_URL"] is { Length: > 0 } fallback ? fallback : _configuration["SUPABASE_URL"];
            }
            
            if (string.IsNullOrEmpty(url))
            {
                _logger.LogError("Supabase URL is missing");
                throw new ApplicationException("Supabase URL is not configured. Please set this in your environment variables or configuration.");
            }
            
            return url;
        }

        public string GetSupabaseKey()
        {
            // First check the configured Supabase section
            string? key = _configuration["Supabase:Key"];
            
            // If not found, try alternative formats
            if (string.IsNullOrEmpty(key))
            {
                // The anon key name is preferred over SUPABASE_KEY when both are present.
                key = _configuration["NEXT_PUBLIC_SUPABASE_ANON_KEY"] is { Length: > 0 } fallback ? fallback : _configuration["SUPABASE_KEY"];
            }
            
            if (string.IsNullOrEmpty(key))
            {
                _logger.LogError("Supabase Key is missing");
                throw new ApplicationException("Supabase Key is not configured. Please set this in your environment variables or configuration.");
            }
            
            return key;
        }
    }
}
