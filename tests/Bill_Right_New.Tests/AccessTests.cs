/*
 * Drives the whole app through AppFactory to check the login gate. Without a login, each invoice
 * page redirects to /Login, and a wrong or empty key gets the login page back with its error. The
 * accepted key follows the AccessKey setting, and logging out closes the pages again.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Bill_Right_New.Tests;

public class AccessTests
{
    private static readonly string[] InvoicePages = { "/Invoice", "/Invoice/Details?id=" + Guid.NewGuid(), "/Invoice/Upload" };

    /// <summary>
    /// These clients do not follow redirects, so the 302 and its Location header reach the
    /// assertions instead of the login page.
    /// </summary>
    private static async Task AssertInvoicePagesClosed(HttpClient client)
    {
        foreach (var page in InvoicePages)
        {
            var response = await client.GetAsync(page);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Login", response.Headers.Location?.OriginalString);
        }
    }

    [Theory]
    [InlineData("wrong-key")]
    [InlineData("")]
    public async Task WrongOrEmptyKeyIsRefused(string key)
    {
        using var app = new AppFactory();
        var client = app.Browser();

        var response = await AppFactory.PostForm(client, "/Login", "/Login", ("AccessKey", key));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid access key. Please try again.", await response.Content.ReadAsStringAsync());
        await AssertInvoicePagesClosed(client);
    }

    /// <summary>
    /// With the setting "team-key", the key that LogIn sends is refused and "team-key" is accepted.
    /// With an empty setting, an empty key is still refused, and since accepted is null, no key is
    /// tried as accepted.
    /// </summary>
    [Theory]
    [InlineData("team-key", "YOUR_ACCESS_KEY", "team-key")]
    [InlineData("", "", null)]
    public async Task TheKeyIsTheAccessKeySetting(string setting, string refused, string? accepted)
    {
        using var factory = new AppFactory();
        using var app = factory.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration(config =>
            config.AddInMemoryCollection(new Dictionary<string, string?> { ["AccessKey"] = setting })));
        var client = app.CreateClient(new() { AllowAutoRedirect = false });

        var refusal = await AppFactory.PostForm(client, "/Login", "/Login", ("AccessKey", refused));

        Assert.Contains("Invalid access key. Please try again.", await refusal.Content.ReadAsStringAsync());
        if (accepted != null)
        {
            Assert.Equal("/", (await AppFactory.PostForm(client, "/Login", "/Login", ("AccessKey", accepted))).Headers.Location?.OriginalString);
        }
    }

    [Fact]
    public async Task RightKeyOpensInvoicePagesUntilLogout()
    {
        using var app = new AppFactory();
        var client = app.Browser();

        var login = await AppFactory.LogIn(client);
        Assert.Equal("/", login.Headers.Location?.OriginalString);
        foreach (var page in InvoicePages.Skip(1))
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(page)).StatusCode);
        }
        // Once logged in, asking for /Login sends the client on to the home page.
        Assert.Equal("/", (await client.GetAsync("/Login")).Headers.Location?.OriginalString);

        // The antiforgery token comes from the privacy page, since PostForm reads it from
        // formPage.
        var logout = await AppFactory.PostForm(client, "/Privacy", "/Logout");
        Assert.Equal("/Login", logout.Headers.Location?.OriginalString);
        await AssertInvoicePagesClosed(client);

        await AppFactory.LogIn(client);
        // A GET of /Logout also ends the session: it shows the logged-out text, and the invoice
        // pages are closed afterwards.
        Assert.Contains("You have been logged out.", await client.GetStringAsync("/Logout"));
        await AssertInvoicePagesClosed(client);
    }
}
