// Stand-in for the maker's sign-in service (GALREVAN.Identity), which cannot be had: it reads the caller
// from the validated token and signs tokens with the same Jwt settings the program validates.
using System.Security.Claims;
using System.Text;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Identity.Business.Authentication
{
    public interface IUserClaimsProvider
    {
        RequestUser GetRequestUserInfo(HttpContext context);
    }

    public class UserClaimsProvider(IHttpRequestHelper httpRequestHelper) : IUserClaimsProvider
    {
        public RequestUser GetRequestUserInfo(HttpContext context) => httpRequestHelper.GetRequestUser(context);
    }

    public class TokenModel
    {
        public string Token { get; set; }
    }

    public interface IAuthenticationResponseService
    {
        Task<TokenModel> BuildTokenModel(Guid applicationId, RequestUser user, bool rememberMe, Dictionary<string, string> extraClaims);
    }

    /// <summary>
    /// Signs an HS256 token for the user. Extra claims are added as given, a comma-separated value as
    /// one claim each; the roles and permissions of the request being served are carried over.
    /// </summary>
    public class AuthenticationResponseService(IConfiguration configuration, IHttpContextAccessor httpContextAccessor)
        : IAuthenticationResponseService
    {
        public Task<TokenModel> BuildTokenModel(Guid applicationId, RequestUser user, bool rememberMe, Dictionary<string, string> extraClaims)
        {
            var claims = new List<Claim>
            {
                new("sub", user.UserId.ToString()),
                new("name", user.UserName ?? string.Empty),
                new("application_id", applicationId.ToString())
            };
            claims.AddRange(httpContextAccessor.HttpContext?.User.Claims.Where(c => c.Type is "role" or "permission") ?? []);
            foreach (var (type, value) in extraClaims ?? [])
                claims.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => new Claim(type, v.Trim())));

            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Issuer = configuration["Jwt:Issuer"],
                Audience = configuration["Jwt:Audience"],
                Expires = DateTime.UtcNow.AddMinutes(configuration.GetValue("Jwt:ExpiryMinutes", 480)),
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"])), SecurityAlgorithms.HmacSha256)
            });
            return Task.FromResult(new TokenModel { Token = token });
        }
    }
}
