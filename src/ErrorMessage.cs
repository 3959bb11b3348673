/*
 * Turns an exception into a localized, user-facing message by mapping it to a text key and looking
 * that key up with L.Get.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using Sylavia.Shared;
namespace Sylavia;

public static class ErrorMessage
{
    /// <summary>
    /// Unlisted exception types map to error_generic. For APIException, an unknown ServerCode falls
    /// back on the HTTP status, e.g. 503 gives error_server, 429 gives error_too_many_attempts and
    /// 404 gives error_generic.
    /// </summary>
    public static string Text(Exception error)
    {
        // Arms are tried in order, so the host-not-found case must stay above the general
        // HttpRequestException arm, which would otherwise report it as "cannot reach server".
        var key = error switch
        {
            AuthSession.SessionNotSavedException => "error_session_not_saved",
            HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.HostNotFound } }
                => "error_no_internet",
            HttpRequestException or TimeoutException => "error_cannot_reach_server",
            APIClient.NotAuthenticatedException => "error_session_ended",
            SingBoxConfigBuilder.NoUsableNodesException => "error_no_servers",
            Service.ServiceUnavailableException => "error_service_unavailable",
            APIClient.APIException api => api.ServerCode switch
            {
                "INVALID_CREDENTIALS" => "error_invalid_credentials",
                "EMAIL_ALREADY_EXISTS" => "error_email_exists",
                "INVALID_REFERRAL_CODE" => "error_invalid_referral_code",
                "INVALID_EMAIL" => "error_invalid_email",
                "PASSWORD_TOO_SHORT" => "error_password_too_short",
                "ACCOUNT_SUSPENDED" => "error_account_suspended",
                "TEMP_PASSWORD_EXPIRED" => "error_temp_password_expired",
                "INVALID_PASSWORD" => "error_invalid_password",
                "SAME_PASSWORD" => "error_same_password",
                "MISSING_CREDENTIALS" or "MISSING_PASSWORD" => "error_missing_password",
                "DEVICE_LIMIT_REACHED" => "error_device_limit",
                "PAYMENT_REQUIRED" or "ACCESS_EXPIRED" => "error_plan_ended",
                "TRIAL_USED_ON_DEVICE" => "error_trial_used_on_device",
                "TRIAL_ALREADY_USED" => "error_trial_used_by_email",
                "APP_UPDATE_REQUIRED" => "error_update_required",
                _ => api.StatusCode is >= 500 ? "error_server"
                    : api.StatusCode == 429 ? "error_too_many_attempts"
                    : "error_generic"
            },
            _ => "error_generic"
        };
        // Every arm yields a key, so L.Get is always called with one of the listed keys.
        return L.Get(key);
    }
}
