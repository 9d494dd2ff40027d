/*
 * Turns a failed sign-in HTTP response into a LoginFailure reason, and gives one fixed user-facing
 * message for each reason. FromResponse chooses the reason from the status code. A 403 is the only
 * status whose body is read: it becomes AccountDisabled only when the JSON error.code is exactly
 * "ACCOUNT_DISABLED", and otherwise stays ServiceError.
 */
using System.IO;
using System.Net;
using System.Text.Json;

namespace Nortavia.Core;

public sealed partial class LoginFailureException : IOException
{
    public LoginFailure Reason { get; }

    public LoginFailureException(LoginFailure reason) : this(reason, null) { }

    public LoginFailureException(LoginFailure reason, Exception? inner) : base(reason.ToString(), inner) => Reason = reason;

    /// <summary>
    /// Any reason without its own arm, ServiceError included, gets the generic "service could not
    /// complete the request" text.
    /// </summary>
    public string UserMessage => Reason switch
    {
        LoginFailure.EntranceUnavailable =>
            "无法连接登录入口。请更换网络后重试，或先登录官网。",
        LoginFailure.RequestTimedOut =>
            "登录请求超时。请稍后重试，或更换网络。",
        LoginFailure.ConnectionFailed =>
            "与登录服务的连接中断。请检查网络后重试。",
        LoginFailure.InvalidCredentials =>
            "邮箱或密码错误。若近期改过密码，请输入新密码；忘记密码可在官网找回。",
        LoginFailure.AccountDisabled =>
            "账号已停用，请联系客服。",
        LoginFailure.RateLimited =>
            "登录尝试次数过多。请等待 15 分钟后再试。",
        LoginFailure.InvalidInput =>
            "登录信息格式不符。请检查邮箱地址和密码后重试。",
        LoginFailure.LocalTrustState =>
            "无法读取本机保存的入口验证记录。请检查当前 Windows 用户是否正确，或联系客服恢复记录。",
        LoginFailure.SessionNotSaved =>
            "未能在此设备保存登录状态。请重启客户端后重试。",
        _ =>
            "登录服务暂时无法完成请求。请稍后重试，或先登录官网。",
    };

    internal static async Task<LoginFailureException> FromResponse(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Statuses not listed here, such as 403 or 500, start as ServiceError; only a 403 can be
        // refined below.
        var reason = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => LoginFailure.InvalidCredentials,
            HttpStatusCode.TooManyRequests => LoginFailure.RateLimited,
            HttpStatusCode.UnprocessableEntity => LoginFailure.InvalidInput,
            _ => LoginFailure.ServiceError,
        };

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            try
            {
                // The body is read through ControlApi.Bounded with a limit of 8 * 1024 = 8192.
                var body = await ControlApi.Bounded(response, 8 * 1024, ct);
                using var document = JsonDocument.Parse(body);
                // Every step checks the element kind before reading it. A body with the wrong
                // shape, such as an array or a numeric code, leaves the reason as ServiceError
                // instead of throwing.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("error", out var error) &&
                    error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("code", out var code) &&
                    code.ValueKind == JsonValueKind.String &&
                    code.GetString() == "ACCOUNT_DISABLED")
                {
                    reason = LoginFailure.AccountDisabled;
                }
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
            }
        }

        return new LoginFailureException(reason);
    }
}
