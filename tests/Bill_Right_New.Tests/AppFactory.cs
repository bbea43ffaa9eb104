using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

// The tests look for the logs that the app has just written, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bill_Right_New.Tests;

/// <summary>
/// The program as Program.cs joins it, run from the test's output folder (the reading services load
/// uploads from the working directory's wwwroot), with every outside call answered by
/// <see cref="Outside"/>.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public static readonly string Root = AppContext.BaseDirectory;

    public FakeServices Outside { get; } = new FakeServices();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(Path.Combine(Root, "wwwroot"));
        Directory.SetCurrentDirectory(Root);
        builder.UseContentRoot(Root);
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiKeys:AzureOcr"] = "test-key",
            ["ApiKeys:AzureOcrEndpoint"] = "http://ocr.test",
            ["ApiKeys:AzureComputerVision"] = "test-key",
            ["ApiKeys:AzureComputerVisionEndpoint"] = "http://vision.test",
            ["ApiKeys:OpenAI"] = "test-key",
            ["ApiKeys:OpenAIEndpoint"] = "http://chat.test",
            ["Supabase:Url"] = "http://table.test",
            ["Supabase:Key"] = "test-key",
        }));
        builder.ConfigureTestServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = Outside)));
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public async Task<HttpClient> LoggedIn()
    {
        var client = Browser();
        await LogIn(client);
        return client;
    }

    /// <summary>A service as the program's container makes it.</summary>
    public T Service<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public static Task<HttpResponseMessage> LogIn(HttpClient client) =>
        PostForm(client, "/Login", "/Login", ("AccessKey", "YOUR_ACCESS_KEY"));

    /// <summary>
    /// Posts a form the way the browser does: the page's antiforgery token goes with the fields.
    /// </summary>
    public static async Task<HttpResponseMessage> PostForm(HttpClient client, string formPage, string action, params (string Name, string Value)[] fields)
    {
        var token = Token(await client.GetStringAsync(formPage));
        var content = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", token)));
        return await client.PostAsync(action, content);
    }

    /// <summary>The antiforgery token of a page's form.</summary>
    public static string Token(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
}
