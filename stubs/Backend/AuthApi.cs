/*
 * Stand-in for the backend's sign-in service (/auth/v1): sign-up with e-mail confirmation, password
 * and refresh-token sign-in, password recovery by a 6-digit code, and reading or changing the
 * signed-in user (metadata merged key by key, password). Confirmation links and recovery codes are
 * "mailed" through BackendState.Mail (console and Outbox).
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class AuthApi
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapPost("/auth/v1/signup", async (HttpRequest req) =>
        {
            var body = await Reply.ReadBodyAsync(req);
            string email = body["email"]?.ToString().Trim() ?? "", password = body["password"]?.ToString() ?? "";
            // Only an '@' is checked; the real service validates the address format more fully.
            if (!email.Contains('@')) return Reply.Error(400, "validation_failed", "Unable to validate email address: invalid format");
            if (password.Length < 6) return Reply.Error(422, "weak_password", "Password should be at least 6 characters.");
            lock (state.Sync)
            {
                if (state.FindUserByEmail(email) != null) return Reply.Error(422, "user_already_exists", "User already registered");
                var user = state.CreateUser(email, password, body["data"] as JObject, confirmed: false);
                user.ConfirmationToken = BackendState.NewToken();
                state.Mail(user.Email, "signup", "Confirme seu cadastro no ALDADOR",
                    $"{state.BaseUrl}/auth/v1/verify?type=signup&token={user.ConfirmationToken}", null);
                var reply = state.UserJson(user);
                reply["confirmation_sent_at"] = BackendState.Now();
                return Reply.Json(reply);
            }
        });

        // The confirmation link of the sign-up mail.
        app.MapGet("/auth/v1/verify", (string? token, string? type) =>
        {
            lock (state.Sync)
            {
                var user = state.Users.FirstOrDefault(u => token != null && u.ConfirmationToken == token);
                if (type != "signup" || user == null) return Reply.Error(403, "otp_expired", "Email link is invalid or has expired");
                user.Confirmed = true;
                user.ConfirmationToken = null;
                // The real service answers this link with a redirect to the site carrying a
                // session; here the user is confirmed and plain text comes back, with no session.
                return Results.Text("E-mail confirmado. Você já pode entrar no ALDADOR.");
            }
        });

        app.MapPost("/auth/v1/token", async (HttpRequest req, string? grant_type) =>
        {
            var body = await Reply.ReadBodyAsync(req);
            lock (state.Sync)
            {
                if (grant_type == "password")
                {
                    var user = state.FindUserByEmail(body["email"]?.ToString());
                    // Passwords are kept and compared as the plain string sent, where the real
                    // service stores and checks only a hash.
                    if (user == null || user.Password != body["password"]?.ToString())
                        return Reply.Error(400, "invalid_credentials", "Invalid login credentials");
                    if (!user.Confirmed) return Reply.Error(400, "email_not_confirmed", "Email not confirmed");
                    // Tokens here are random hex strings, not the signed JWTs the real service
                    // issues, so nothing can be read from the access token itself.
                    return Reply.Json(state.IssueSession(user));
                }
                if (grant_type == "refresh_token")
                {
                    var user = state.RedeemRefreshToken(body["refresh_token"]?.ToString());
                    if (user == null) return Reply.Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    return Reply.Json(state.IssueSession(user));
                }
                return Reply.Error(400, "validation_failed", "unsupported_grant_type");
            }
        });

        // Mails a recovery code; an unknown address gets the same empty reply, as the real service does.
        app.MapPost("/auth/v1/recover", async (HttpRequest req) =>
        {
            var body = await Reply.ReadBodyAsync(req);
            string email = body["email"]?.ToString().Trim() ?? "";
            if (!email.Contains('@')) return Reply.Error(400, "validation_failed", "Unable to validate email address: invalid format");
            lock (state.Sync)
            {
                var user = state.FindUserByEmail(email);
                if (user != null)
                {
                    user.RecoveryCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                    user.RecoveryCodeExpiresAt = DateTime.UtcNow.AddHours(1);
                    state.Mail(user.Email, "recovery", "Código de recuperação de senha do ALDADOR", null, user.RecoveryCode);
                }
                return Reply.Json(new JObject());
            }
        });

        app.MapPost("/auth/v1/verify", async (HttpRequest req) =>
        {
            var body = await Reply.ReadBodyAsync(req);
            lock (state.Sync)
            {
                var user = state.FindUserByEmail(body["email"]?.ToString());
                string? code = body["token"]?.ToString();
                if (body["type"]?.ToString() != "recovery" || user?.RecoveryCode == null || user.RecoveryCode != code || user.RecoveryCodeExpiresAt < DateTime.UtcNow)
                    return Reply.Error(403, "otp_expired", "Token has expired or is invalid");
                user.RecoveryCode = null;
                user.Confirmed = true;
                return Reply.Json(state.IssueSession(user));
            }
        });

        app.MapGet("/auth/v1/user", (HttpRequest req) =>
        {
            lock (state.Sync)
            {
                var (user, error) = SignedInUser(state, req);
                return error ?? Reply.Json(state.UserJson(user!));
            }
        });

        app.MapPut("/auth/v1/user", async (HttpRequest req) =>
        {
            var body = await Reply.ReadBodyAsync(req);
            lock (state.Sync)
            {
                var (user, error) = SignedInUser(state, req);
                if (error != null) return error;
                if (body["password"]?.ToString() is string password)
                {
                    if (password.Length < 6) return Reply.Error(422, "weak_password", "Password should be at least 6 characters.");
                    if (password == user!.Password) return Reply.Error(422, "same_password", "New password should be different from the old password.");
                    user.Password = password;
                }
                if (body["data"] is JObject data)
                    foreach (var p in data.Properties()) user!.UserMetadata[p.Name] = p.Value.DeepClone();
                return Reply.Json(state.UserJson(user!));
            }
        });
    }

    private static (AuthUser? User, IResult? Error) SignedInUser(BackendState state, HttpRequest req)
    {
        var (userId, error) = state.Authenticate(req);
        if (error != null) return (null, error);
        var user = state.Users.FirstOrDefault(u => u.Id == userId);
        return user == null ? (null, Reply.Error(401, "no_authorization", "This endpoint requires a valid Bearer token")) : (user, null);
    }
}
