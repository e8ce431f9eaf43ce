using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace ObroVo_Services;

/// <summary>
/// The caller of the current request, as the bearer token's NameIdentifier claim names them.
/// </summary>
public class JwtVerification(IHttpContextAccessor httpContextAccessor)
{
    public Guid UserId => Guid.Parse(httpContextAccessor.HttpContext!.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
