using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace ObroVo_Services.ReCaptcha;

public interface IReCaptchaService
{
    Task<bool> VerifyAsync(string reCaptchaResponse);
}

/// <summary>
/// Posts the secret (ReCaptcha:Secret) and the client's answer to the verify URL
/// (ReCaptcha:VerifyUrl) and reads "success" from the JSON reply.
/// </summary>
public class ReCaptchaService(HttpClient httpClient, IConfiguration configuration) : IReCaptchaService
{
    public async Task<bool> VerifyAsync(string reCaptchaResponse)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["secret"] = configuration["ReCaptcha:Secret"] ?? string.Empty,
            ["response"] = reCaptchaResponse ?? string.Empty
        });
        using var response = await httpClient.PostAsync(configuration["ReCaptcha:VerifyUrl"], content);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<VerifyAnswer>();
        return answer?.success ?? false;
    }

    private record VerifyAnswer(bool success);
}
