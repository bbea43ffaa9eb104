/*
 * Checks that the home, privacy and error pages render for a browser that never logs in, and that
 * the error page answers 200 with its generic text and a request id.
 */
using System.Net;

namespace Bill_Right_New.Tests;

public class PagesTests
{
    [Fact]
    public async Task HomePrivacyAndErrorPagesAnswer()
    {
        using var app = new AppFactory();
        var client = app.Browser();

        Assert.Contains("<h1>Bill_Right_New</h1>", await client.GetStringAsync("/"));
        Assert.Contains("Privacy Policy", await client.GetStringAsync("/Privacy"));
        var error = await client.GetAsync("/Error");
        Assert.Equal(HttpStatusCode.OK, error.StatusCode);
        var html = await error.Content.ReadAsStringAsync();
        Assert.Contains("An unknown error occurred.", html);
        Assert.Contains("Request ID:", html);
    }
}
