using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

// The app reads uploads from its working directory, which is process-wide, so the tests run one
// at a time in one shared folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bill_Right_New.Tests;

/// <summary>
/// The program as Program.cs joins it, run from a fresh folder, with every outside call answered
/// by <see cref="Outside"/>.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public static readonly string Root = Directory.CreateTempSubdirectory("bill_right_tests_").FullName;

    public FakeServices Outside { get; } = new FakeServices();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(Path.Combine(Root, "wwwroot"));
        Directory.SetCurrentDirectory(Root);
        builder.UseContentRoot(Root);
        foreach (var key in new[] { "ApiKeys:AzureOcr", "ApiKeys:AzureComputerVision", "ApiKeys:OpenAI", "Supabase:Key" })
        {
            builder.UseSetting(key, "test-key");
        }
        builder.UseSetting("ApiKeys:AzureOcrEndpoint", "http://ocr.test");
        builder.UseSetting("ApiKeys:AzureComputerVisionEndpoint", "http://vision.test");
        builder.UseSetting("Supabase:Url", "http://table.test");
        builder.ConfigureTestServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = Outside)));
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Posts a form the way the browser does: the page's antiforgery token goes with the fields.
    /// </summary>
    public static async Task<HttpResponseMessage> PostForm(HttpClient client, string formPage, string action, params (string Name, string Value)[] fields)
    {
        var html = await client.GetStringAsync(formPage);
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var content = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", token)));
        return await client.PostAsync(action, content);
    }
}
