using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.SLibrary.Business.SercurityServices;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Apis.Controllers;

/// <summary>
/// Controller xử lí chính sách mật khẩu
/// </summary>
[Route("v{api-version:apiVersion}/password-policy")]
[ApiController]
public class PasswordPolicyController : ApiControllerBase
{
    /// <summary>
    /// Either role is enough to save the policy, because the Authorize attribute below lists both
    /// as one comma-separated set. Renaming a constant changes who may write.
    /// </summary>
    private const string PasswordPolicyAdministratorRole1 = "QTHT1";
    private const string PasswordPolicyAdministratorRole = "QTHT";
    /// <summary>
    /// This is a public settable property rather than a readonly field, so it can be replaced after
    /// construction.
    /// </summary>
    public IPasswordPolicyService _passwordPolicyService { get; set; }

    /// <summary>
    /// Password policy constructor
    /// </summary>
    /// <param name="httpRequestHelper"></param>
    /// <param name="logger"></param>
    /// <param name="passwordPolicyService">Password policy service</param>
    public PasswordPolicyController(IHttpRequestHelper httpRequestHelper, ILogger<ApiControllerBase> logger,
        IPasswordPolicyService passwordPolicyService) : base(httpRequestHelper, logger)
    {
        _passwordPolicyService = passwordPolicyService;
    }

    /// <summary>
    /// Thêm mới, cập nhật chính sách mật khẩu
    /// </summary>
    [HttpPost]
    [Authorize(Roles = $"{PasswordPolicyAdministratorRole},{PasswordPolicyAdministratorRole1}")]
    public async Task<IActionResult> CreateAsync(
        [FromBody] PasswordPolicyRequestModel model)
    {
        // The saving user's id is passed along with the model. This single POST both creates and
        // updates the policy.
        return await ExecuteFunction(async (actor, appId) =>
            await _passwordPolicyService.SaveAsync(appId ?? actor.ApplicationId, actor.UserId, model)
        );
    }

    /// <summary>
    /// Lấy thông tin chính sách mật khẩu
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetByIdAsync()
    {
        // Unlike the POST, reading the policy carries no role restriction beyond what the base
        // controller enforces.
        return await ExecuteFunction(async (user, appId) =>
        {
            return await _passwordPolicyService.GetAsync(appId ?? user.ApplicationId, user.UserId);
        });
    }
}
