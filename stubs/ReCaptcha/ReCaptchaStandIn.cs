// Stand-in for the reCAPTCHA verify server, for tests: it listens on 127.0.0.1 at a free port and
// answers a form post of `secret` and `response` with {"success": true} only when the secret is its
// configured one and the response is not empty, else {"success": false}.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace ReCaptcha;

public sealed class ReCaptchaStandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private ReCaptchaStandIn(WebApplication app) => this.app = app;

    /// <summary>The verify URL, for setting ReCaptcha:VerifyUrl.</summary>
    public string Url => app.Urls.Single() + "/siteverify";

    public static async Task<ReCaptchaStandIn> StartAsync(string secret)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapPost("/siteverify", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return Results.Json(new { success = form["secret"] == secret && !string.IsNullOrEmpty(form["response"]) });
        });
        await app.StartAsync();
        return new ReCaptchaStandIn(app);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
