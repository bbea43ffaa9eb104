namespace Bill_Right_New.Tests;

/// <summary>
/// Answers the outside services for the tests.
/// </summary>
public class FakeServices : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
}
