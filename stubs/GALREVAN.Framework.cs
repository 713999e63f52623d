// Stand-in for the maker's GALREVAN.Framework libraries (ApiUtils, Business, Common), which cannot be
// had: only the members this program calls, written from their callers.
using System.Globalization;
using System.Text;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public List<T> Content { get; set; }
        public int TotalRecords { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }

    public class PaginationRequest
    {
        public int CurrentPage { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }

    public static class PaginationExtensions
    {
        public static async Task<Pagination<T>> ToPaginationAsync<T>(this IQueryable<T> query, PaginationRequest request)
        {
            var page = Math.Max(request?.CurrentPage ?? 1, 1);
            var size = Math.Max(request?.PageSize ?? 20, 1);
            return new Pagination<T>
            {
                TotalRecords = await query.CountAsync(),
                Content = await query.Skip((page - 1) * size).Take(size).ToListAsync(),
                CurrentPage = page,
                PageSize = size
            };
        }
    }

    public static class Utils
    {
        /// <summary>Strips Vietnamese tone and vowel marks ("Hồ sơ" to "Ho so"), đ to d.</summary>
        public static string RemoveVietnameseSign(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var chars = text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return new string(chars.ToArray()).Normalize(NormalizationForm.FormC).Replace('đ', 'd').Replace('Đ', 'D');
        }

        /// <summary>Keeps letters, digits and the characters a file name needs (. _ -).</summary>
        public static string RemoveSpecialCharacters(string text) =>
            text == null ? null : new string(text.Where(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-').ToArray());
    }

    public static class AutoMapperUtils
    {
        /// <summary>A new TDestination with every same-named, assignable property copied from source.</summary>
        public static TDestination AutoMap<TSource, TDestination>(TSource source) where TDestination : new()
        {
            var result = new TDestination();
            foreach (var target in typeof(TDestination).GetProperties().Where(p => p.CanWrite))
            {
                var from = typeof(TSource).GetProperty(target.Name);
                if (from != null && from.CanRead && target.PropertyType.IsAssignableFrom(from.PropertyType))
                    target.SetValue(result, from.GetValue(source));
            }
            return result;
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public ResponseObject() { }

        public ResponseObject(T data, string message = null, int code = StatusCodes.Status200OK)
        {
            Data = data;
            Message = message;
            Code = code;
        }

        public int Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    public class ResponsePagination<T> : ResponseObject<GALREVAN.Framework.Common.Pagination<T>> { }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        /// <summary>The caller from the validated token's claims, or null when none is signed in.</summary>
        RequestUser GetRequestUser(HttpContext context);

        /// <summary>The application a request names in the X-Application-Id header, if any.</summary>
        Guid? GetApplicationId(HttpContext context);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public RequestUser GetRequestUser(HttpContext context)
        {
            var principal = context.User;
            if (principal?.Identity?.IsAuthenticated != true
                || !Guid.TryParse(principal.FindFirst("sub")?.Value, out var userId)
                || !Guid.TryParse(principal.FindFirst("application_id")?.Value, out var applicationId))
                return null;
            return new RequestUser { ApplicationId = applicationId, UserId = userId, UserName = principal.FindFirst("name")?.Value };
        }

        public Guid? GetApplicationId(HttpContext context) =>
            Guid.TryParse(context.Request.Headers["X-Application-Id"], out var id) ? id : null;
    }
}

namespace GALREVAN.Framework.ApiUtils.Authentication
{
    /// <summary>403 unless the token holds the named permission claim (401 with no token).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class PermissionJWTAttribute(string permission) : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var principal = context.HttpContext.User;
            if (principal.Identity?.IsAuthenticated != true)
                context.Result = new UnauthorizedResult();
            else if (!principal.HasClaim("permission", permission))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        protected readonly ILogger<ApiControllerBase> _logger;

        protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        /// <summary>
        /// Runs the call for the signed-in user: a file or other IActionResult goes back as it is, any
        /// other value as 200; ArgumentException is 400 with its message, anything else 500.
        /// </summary>
        protected async Task<IActionResult> ExecuteFunction<T>(Func<RequestUser, Guid?, Task<T>> function)
        {
            var user = _httpRequestHelper.GetRequestUser(HttpContext);
            if (user == null)
                return Unauthorized(new ResponseObject<string>(null, "Unauthorized", StatusCodes.Status401Unauthorized));
            try
            {
                var result = await function(user, _httpRequestHelper.GetApplicationId(HttpContext));
                return result as IActionResult ?? Ok(new ResponseObject<T>(result));
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new ResponseObject<string>(null, ex.Message, StatusCodes.Status400BadRequest));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Request failed");
                return StatusCode(StatusCodes.Status500InternalServerError,
                    new ResponseObject<string>(null, ex.Message, StatusCodes.Status500InternalServerError));
            }
        }
    }
}
