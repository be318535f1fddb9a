/*
 * Static async wrappers around the hosted auth backend's REST endpoints that report failures in
 * their results instead of throwing. Each builds a JSON body, sends it through one shared
 * HttpClient with SetDefaultHeaders, and maps the reply to an AuthResult, PasswordResetResult,
 * bool or UserProfile. Error bodies pass through ParseErrorMessage and
 * TranslateSupabaseErrorMessage to yield Portuguese text. SignInAsync stores tokens via
 * SessionStorageService, which RefreshSessionAsync later reads, then calls GetProfileAsync, which
 * also caches the avatar on disk. Password reset runs in order: SendPasswordResetCodeAsync, then
 * VerifyPasswordResetCodeAsync for an access token, then UpdateUserPasswordAsync with that token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Outcome of sign-up or sign-in. On failure only ErrorMessage and possibly
    /// NeedsEmailConfirmation are set; on success Profile is filled, and AccessToken may be null
    /// when sign-up still awaits e-mail confirmation.
    /// </summary>
    public class AuthResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool NeedsEmailConfirmation { get; set; }
        public UserProfile Profile { get; set; }
        public string AccessToken { get; set; }
    }

    /// <summary>
    /// Outcome of each password-reset step; AccessToken is set only by a successful
    /// VerifyPasswordResetCodeAsync and is what UpdateUserPasswordAsync expects.
    /// </summary>
    public class PasswordResetResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string AccessToken { get; set; }
    }

    public static class SupabaseAuthService
    {
        /// <summary>
        /// One client serves every call; each request carries its own headers, so nothing per-user
        /// is stored on the client itself.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Every call sends the project key as apikey. The Authorization bearer is the user's
        /// access token when one is given, otherwise the same key, so anonymous calls such as
        /// sign-up and recover still carry a bearer.
        /// </summary>
        private static void SetDefaultHeaders(HttpRequestMessage request, string bearerToken = null)
        {
            request.Headers.Add("apikey", "YOUR_SUPABASE_API_KEY");
            request.Headers.Add("Authorization", "Bearer " + (bearerToken ?? "YOUR_SUPABASE_API_KEY"));
        }

        public static async Task<AuthResult> SignUpAsync(string fullName, string email, string password)
        {
            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/signup";
                // The full name travels as user metadata; on success the profile is built locally
                // from the inputs with a Free plan instead of being read from the profiles table.
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    email = email.Trim(),
                    password = password,
                    data = new { full_name = fullName.Trim() }
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // Error replies become Portuguese text through ParseErrorMessage; for example,
                    // an already-registered e-mail maps to the duplicate-account message.
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = ParseErrorMessage(responseBody);
                        return new AuthResult { Success = false, ErrorMessage = error };
                    }

                    // A successful sign-up reply may put the user id at the top level or under
                    // user, so both places are tried.
                    var json = JObject.Parse(responseBody);
                    string userId = json["id"]?.ToString() ?? json["user"]?["id"]?.ToString();
                    string accessToken = json["access_token"]?.ToString();
                    // A reply without an access token is read as the account awaiting e-mail
                    // confirmation, and the returned profile is marked not authenticated.
                    bool needsConfirmation = string.IsNullOrWhiteSpace(accessToken);

                    var userProfile = new UserProfile
                    {
                        Id = userId ?? Guid.NewGuid().ToString(),
                        FullName = fullName.Trim(),
                        Email = email.Trim(),
                        PlanType = "Free",
                        IsAuthenticated = !needsConfirmation
                    };

                    return new AuthResult
                    {
                        Success = true,
                        NeedsEmailConfirmation = needsConfirmation,
                        Profile = userProfile,
                        AccessToken = accessToken
                    };
                }
            }
            catch (Exception ex)
            {
                // Network failures, and a null email or fullName, land here; ex.Message is
                // appended untranslated after the connection prefix.
                return new AuthResult { Success = false, ErrorMessage = "Erro de conexão: " + ex.Message };
            }
        }

        public static async Task<AuthResult> SignInAsync(string email, string password)
        {
            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/token?grant_type=password";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    email = email.Trim(),
                    password = password
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        string error = ParseErrorMessage(responseBody);
                        // Checked on the raw body rather than the parsed message, so the
                        // confirmation notice replaces whatever ParseErrorMessage produced and
                        // NeedsEmailConfirmation is set.
                        bool needsConfirm = responseBody.IndexOf("email not confirmed", StringComparison.OrdinalIgnoreCase) >= 0;
                        return new AuthResult
                        {
                            Success = false,
                            ErrorMessage = needsConfirm ? "Seu e-mail ainda não foi confirmado. Por favor, acesse sua caixa de entrada e clique no link de ativação." : error,
                            NeedsEmailConfirmation = needsConfirm
                        };
                    }

                    var json = JObject.Parse(responseBody);
                    string accessToken = json["access_token"]?.ToString();
                    string refreshToken = json["refresh_token"]?.ToString();
                    // Token lifetime in seconds; 3600 is assumed when the reply omits it.
                    int expiresIn = json["expires_in"]?.Value<int>() ?? 3600;
                    string userId = json["user"]?["id"]?.ToString();

                    // Both values are needed to store the session and look up the profile, so a
                    // reply missing either counts as failure even with a success status.
                    if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(userId))
                    {
                        return new AuthResult { Success = false, ErrorMessage = "Resposta de autenticação inválida." };
                    }

                    // The session is saved before the profile fetch, so it persists even if
                    // GetProfileAsync returns null. A missing refresh token is stored as an empty
                    // string, which RefreshSessionAsync then rejects.
                    SessionStorageService.SaveSession(accessToken, refreshToken ?? "", userId, email.Trim(), expiresIn);

                    var userProfile = await GetProfileAsync(userId, accessToken);

                    // GetProfileAsync returns null on any failure or when no profile row exists;
                    // this fallback takes the name from the auth user's metadata, or Projetista,
                    // and leaves the other fields unset.
                    if (userProfile == null)
                    {
                        userProfile = new UserProfile
                        {
                            Id = userId,
                            Email = email.Trim(),
                            FullName = json["user"]?["user_metadata"]?["full_name"]?.ToString() ?? "Projetista",
                            IsAuthenticated = true
                        };
                    }

                    return new AuthResult
                    {
                        Success = true,
                        Profile = userProfile,
                        AccessToken = accessToken
                    };
                }
            }
            catch (Exception ex)
            {
                return new AuthResult { Success = false, ErrorMessage = "Erro ao conectar com servidor: " + ex.Message };
            }
        }

        public static async Task<bool> RefreshSessionAsync()
        {
            try
            {
                // Works only from the stored session; without a refresh token there is nothing to
                // exchange, so false is returned without a request.
                var stored = SessionStorageService.LoadSession();
                if (stored == null || string.IsNullOrWhiteSpace(stored.RefreshToken))
                    return false;

                string url = $"{SupabaseConfig.Url}/auth/v1/token?grant_type=refresh_token";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    refresh_token = stored.RefreshToken.Trim()
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    using (var response = await HttpClient.SendAsync(request))
                    {
                        // Any non-success status reports false and leaves the stored session
                        // unchanged.
                        if (!response.IsSuccessStatusCode)
                            return false;

                        string responseBody = await response.Content.ReadAsStringAsync();
                        // A body that is not a JSON object throws here, and the outer catch turns
                        // that into false.
                        var json = JObject.Parse(responseBody);
                        string newAccessToken = json["access_token"]?.ToString();
                        string newRefreshToken = json["refresh_token"]?.ToString();
                        int expiresIn = json["expires_in"]?.Value<int>() ?? 3600;
                        // If the reply lacks a user, the stored id is kept.
                        string newUserId = json["user"]?["id"]?.ToString() ?? stored.UserId;

                        if (string.IsNullOrWhiteSpace(newAccessToken))
                            return false;

                        // Fields the reply omits fall back to stored values: with no refresh_token
                        // in the reply, the old refresh token is saved again alongside the new
                        // access token. The e-mail is always the stored one.
                        SessionStorageService.SaveSession(newAccessToken, newRefreshToken ?? stored.RefreshToken, newUserId, stored.Email, expiresIn);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<UserProfile> GetProfileAsync(string userId, string accessToken)
        {
            try
            {
                // Filters the profiles table by id equality; the id is URL-escaped, and a null id
                // becomes an empty filter value.
                string url = $"{SupabaseConfig.Url}/rest/v1/profiles?id=eq.{Uri.EscapeDataString(userId ?? "")}&select=*";
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // The user's access token is sent as the bearer instead of the project key.
                    SetDefaultHeaders(request, accessToken);

                    var response = await HttpClient.SendAsync(request);
                    if (!response.IsSuccessStatusCode) return null;

                    string responseBody = await response.Content.ReadAsStringAsync();
                    // The reply is a JSON array of matching rows, and only the first row is used.
                    var items = JArray.Parse(responseBody);
                    if (items.Count == 0) return null;

                    var p = items[0];
                    DateTime? expiresAt = null;
                    var expStr = p["plan_expires_at"]?.ToString();
                    // An absent or unparseable expiry leaves PlanExpiresAt null; a parsed value is
                    // converted to UTC, and a value with no offset is treated as local time.
                    if (DateTime.TryParse(expStr, out DateTime parsedDate))
                    {
                        expiresAt = parsedDate.ToUniversalTime();
                    }

                    string avatarUrl = p["avatar_url"]?.ToString();
                    string savedAvatarPath = null;
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        try
                        {
                            // Avatar caching is best-effort: any failure here is swallowed and
                            // only leaves AvatarImagePath null, without failing the profile read.
                            string avatarsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR", "avatars");
                            if (!Directory.Exists(avatarsFolder)) Directory.CreateDirectory(avatarsFolder);

                            string targetPath = Path.Combine(avatarsFolder, userId + ".png");
                            // An avatar stored as a data URI is decoded from the text after the
                            // first comma and overwrites the userId.png file. Any other avatar
                            // value falls back to a file cached earlier for this user, if one
                            // exists.
                            if (!string.IsNullOrWhiteSpace(avatarUrl) && avatarUrl.Contains("base64,"))
                            {
                                int commaIdx = avatarUrl.IndexOf(',');
                                string base64 = avatarUrl.Substring(commaIdx + 1).Trim();
                                // A payload that is not valid base64 throws, and the catch below
                                // absorbs it; no cached path is returned even if an older file
                                // exists.
                                byte[] bytes = Convert.FromBase64String(base64);
                                File.WriteAllBytes(targetPath, bytes);
                                savedAvatarPath = targetPath;
                            }
                            else if (File.Exists(targetPath))
                            {
                                savedAvatarPath = targetPath;
                            }
                        }
                        catch { }
                    }

                    return new UserProfile
                    {
                        Id = userId,
                        FullName = p["full_name"]?.ToString() ?? "Projetista",
                        Email = p["email"]?.ToString() ?? "",
                        Phone = p["phone"]?.ToString() ?? "",
                        Profession = p["profession"]?.ToString() ?? "",
                        AvatarUrl = avatarUrl,
                        AvatarImagePath = savedAvatarPath,
                        PlanExpiresAt = expiresAt,
                        PlanType = p["plan_type"]?.ToString() ?? "Free",
                        CpfCnpj = p["cpf_cnpj"]?.ToString() ?? "",
                        PostalCode = p["postal_code"]?.ToString() ?? "",
                        Street = p["street"]?.ToString() ?? "",
                        AddressNumber = p["address_number"]?.ToString() ?? "",
                        Complement = p["complement"]?.ToString() ?? "",
                        Neighborhood = p["neighborhood"]?.ToString() ?? "",
                        City = p["city"]?.ToString() ?? "",
                        State = p["state"]?.ToString() ?? "",
                        IsAuthenticated = true
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the backend to send the sign-up confirmation e-mail again; true only means the
        /// request was accepted.
        /// </summary>
        public static async Task<bool> ResendConfirmationEmailAsync(string email)
        {
            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/resend";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    type = "signup",
                    email = email.Trim()
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts to the same recover endpoint as SendPasswordResetCodeAsync but returns a bare bool
        /// and discards the error text.
        /// </summary>
        public static async Task<bool> SendPasswordResetEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;

            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/recover";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    email = email.Trim()
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        public static async Task<PasswordResetResult> SendPasswordResetCodeAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return new PasswordResetResult { Success = false, ErrorMessage = "Por favor, informe seu e-mail." };

            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/recover";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    email = email.Trim()
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // Success only means the backend accepted the request; the user then enters
                    // the e-mailed code, which goes to VerifyPasswordResetCodeAsync.
                    if (response.IsSuccessStatusCode)
                    {
                        return new PasswordResetResult { Success = true };
                    }

                    string error = ParseErrorMessage(responseBody);
                    return new PasswordResetResult { Success = false, ErrorMessage = error };
                }
            }
            catch (Exception ex)
            {
                return new PasswordResetResult { Success = false, ErrorMessage = "Erro de conexão: " + ex.Message };
            }
        }

        public static async Task<PasswordResetResult> VerifyPasswordResetCodeAsync(string email, string code)
        {
            // Only blankness is checked locally; the code's format is left to the backend.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
                return new PasswordResetResult { Success = false, ErrorMessage = "Informe o e-mail e o código de 6 dígitos." };

            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/verify";
                // A recovery-type verify checks the e-mailed code; on success the reply carries an
                // access token for the recovery session, which UpdateUserPasswordAsync needs.
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    type = "recovery",
                    email = email.Trim(),
                    token = code.Trim()
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    SetDefaultHeaders(request);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var json = JObject.Parse(responseBody);
                        string accessToken = json["access_token"]?.ToString();
                        // AccessToken may be null if the reply lacks it; UpdateUserPasswordAsync
                        // then refuses with its expired-session message.
                        return new PasswordResetResult { Success = true, AccessToken = accessToken };
                    }
                    else
                    {
                        try
                        {
                            var errJson = JObject.Parse(responseBody);
                            string errorCode = errJson["error_code"]?.ToString();
                            // The error text may arrive under msg or under message, so both are
                            // read.
                            string errorMsg = errJson["msg"]?.ToString() ?? errJson["message"]?.ToString();

                            // Checked before translation: the otp_expired code, or any message
                            // containing expired or invalid, yields one combined message. The
                            // separate expired and invalid branches of
                            // TranslateSupabaseErrorMessage are therefore never reached from here.
                            if (errorCode == "otp_expired" || (errorMsg != null && (errorMsg.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 || errorMsg.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0)))
                            {
                                return new PasswordResetResult { Success = false, ErrorMessage = "Código inválido ou expirado. Verifique o código digitado ou solicite um novo." };
                            }
                            if (!string.IsNullOrWhiteSpace(errorMsg))
                            {
                                return new PasswordResetResult { Success = false, ErrorMessage = TranslateSupabaseErrorMessage(errorMsg) };
                            }
                        }
                        catch { }
                        
                        // Reached when the body is not JSON or carries no usable msg or message.
                        return new PasswordResetResult { Success = false, ErrorMessage = "Código de verificação incorreto. Tente novamente." };
                    }
                }
            }
            catch (Exception ex)
            {
                return new PasswordResetResult { Success = false, ErrorMessage = "Erro de conexão: " + ex.Message };
            }
        }

        public static async Task<PasswordResetResult> UpdateUserPasswordAsync(string accessToken, string newPassword)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
                return new PasswordResetResult { Success = false, ErrorMessage = "Sessão de redefinição expirada. Solicite um novo código." };
                
            // A local check before any request: a 5-character password is rejected here, while a
            // 6-character one goes on to the backend.
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
                return new PasswordResetResult { Success = false, ErrorMessage = "A nova senha deve ter pelo menos 6 caracteres." };

            try
            {
                string url = $"{SupabaseConfig.Url}/auth/v1/user";
                string jsonBody = JsonConvert.SerializeObject(new
                {
                    password = newPassword
                });

                using (var request = new HttpRequestMessage(HttpMethod.Put, url))
                {
                    // Headers are set by hand with the recovery token as bearer, which matches
                    // what SetDefaultHeaders adds for that token.
                    request.Headers.Add("apikey", "YOUR_SUPABASE_API_KEY");
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var response = await HttpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        return new PasswordResetResult { Success = true };
                    }
                    else
                    {
                        // Rules the backend enforces, such as the new password having to differ
                        // from the old one, come back through ParseErrorMessage.
                        string error = ParseErrorMessage(responseBody);
                        return new PasswordResetResult { Success = false, ErrorMessage = error };
                    }
                }
            }
            catch (Exception ex)
            {
                return new PasswordResetResult { Success = false, ErrorMessage = "Erro ao atualizar senha: " + ex.Message };
            }
        }

        public static async Task<bool> UpdateProfileAsync(
            string userId, string accessToken, string fullName,
            string cpfCnpj = null, string phone = null, string postalCode = null,
            string street = null, string addressNumber = null, string complement = null,
            string neighborhood = null, string city = null, string state = null,
            string avatarUrl = null,
            string planType = null,
            string profession = null)
        {
            // Without both id and token nothing is sent, and false is returned.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken)) return false;

            try
            {
                string url = $"{SupabaseConfig.Url}/rest/v1/profiles?id=eq.{Uri.EscapeDataString(userId)}";
                // full_name and updated_at are always sent; the round-trip format of a UTC time
                // ends with Z. A null fullName throws here, and the method returns false.
                var payload = new Dictionary<string, object>
                {
                    { "full_name", fullName.Trim() },
                    { "updated_at", DateTime.UtcNow.ToString("o") }
                };

                // Each optional field follows one rule: null leaves the column out of the PATCH so
                // it keeps its value, blank or whitespace sends JSON null to clear it, and
                // anything else is trimmed. For example, state " sp " is sent as SP. avatarUrl is
                // sent untouched.
                if (profession != null) payload["profession"] = string.IsNullOrWhiteSpace(profession) ? null : profession.Trim();
                if (cpfCnpj != null) payload["cpf_cnpj"] = string.IsNullOrWhiteSpace(cpfCnpj) ? null : cpfCnpj.Trim();
                if (phone != null) payload["phone"] = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
                if (postalCode != null) payload["postal_code"] = string.IsNullOrWhiteSpace(postalCode) ? null : postalCode.Trim();
                if (street != null) payload["street"] = string.IsNullOrWhiteSpace(street) ? null : street.Trim();
                if (addressNumber != null) payload["address_number"] = string.IsNullOrWhiteSpace(addressNumber) ? null : addressNumber.Trim();
                if (complement != null) payload["complement"] = string.IsNullOrWhiteSpace(complement) ? null : complement.Trim();
                if (neighborhood != null) payload["neighborhood"] = string.IsNullOrWhiteSpace(neighborhood) ? null : neighborhood.Trim();
                if (city != null) payload["city"] = string.IsNullOrWhiteSpace(city) ? null : city.Trim();
                if (state != null) payload["state"] = string.IsNullOrWhiteSpace(state) ? null : state.Trim().ToUpper();
                if (avatarUrl != null) payload["avatar_url"] = avatarUrl;
                
                string jsonBody = JsonConvert.SerializeObject(payload);

                using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), url))
                {
                    SetDefaultHeaders(request, accessToken);
                    // return=minimal asks the REST layer not to echo the updated row, since only
                    // the status is checked.
                    request.Headers.Add("Prefer", "return=minimal");
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    var response = await HttpClient.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                }

                // The display name is also copied into the auth user's metadata, which is where
                // SignInAsync reads it when no profile row is found. This call's status and any
                // error do not affect the result.
                try
                {
                    string authUrl = $"{SupabaseConfig.Url}/auth/v1/user";
                    string authBody = JsonConvert.SerializeObject(new { data = new { full_name = fullName.Trim() } });
                    using (var authReq = new HttpRequestMessage(new HttpMethod("PUT"), authUrl))
                    {
                        SetDefaultHeaders(authReq, accessToken);
                        authReq.Content = new StringContent(authBody, Encoding.UTF8, "application/json");
                        await HttpClient.SendAsync(authReq);
                    }
                }
                catch { }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> UpgradePlanAsync(string userId, string accessToken, string planType, int days = 30, DateTime? explicitExpiresAt = null)
        {
            await Task.CompletedTask;
            return false;
        }

        /// <summary>
        /// Takes the first non-null of msg, error_description and message from a JSON error body
        /// and translates it; a non-JSON or empty body gives a generic server error.
        /// </summary>
        private static string ParseErrorMessage(string responseBody)
        {
            try
            {
                var json = JObject.Parse(responseBody);
                string msg = json["msg"]?.ToString() ?? json["error_description"]?.ToString() ?? json["message"]?.ToString();
                if (!string.IsNullOrWhiteSpace(msg))
                    return TranslateSupabaseErrorMessage(msg);
            }
            catch { }

            return "Ocorreu um erro no servidor. Verifique os dados e tente novamente.";
        }

        public static string TranslateSupabaseErrorMessage(string msg)
        {
            // Null becomes an empty string, and blank text is returned as is.
            if (string.IsNullOrWhiteSpace(msg)) return msg ?? string.Empty;

            // Checks run in order and the first match wins; every comparison ignores case and
            // matches anywhere in the text.
            if (msg.IndexOf("different from the old password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "A nova senha deve ser diferente da senha anterior.";
            }

            // Wait-time messages are matched by pattern, not fixed text: a message ending in
            // "after 42 seconds." becomes a request to wait 42 segundos.
            var matchSeconds = System.Text.RegularExpressions.Regex.Match(msg, @"after\s+(\d+)\s+seconds?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (matchSeconds.Success)
            {
                string seconds = matchSeconds.Groups[1].Value;
                return $"Por motivos de segurança, aguarde {seconds} segundos para solicitar um novo código.";
            }

            // Because the seconds pattern is tried first, a rate-limit message that also states a
            // wait time gets the specific countdown.
            if (msg.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("over_email_send_rate_limit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Limite de solicitações atingido. Aguarde alguns instantes antes de tentar novamente.";
            }

            if (msg.IndexOf("invalid login credentials", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "E-mail ou senha incorretos.";
            }

            if (msg.IndexOf("user already registered", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Este e-mail já está cadastrado no ALDADOR.";
            }

            if (msg.IndexOf("password should be at least", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "A senha deve conter pelo menos 6 caracteres.";
            }

            if (msg.IndexOf("user not found", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Nenhuma conta cadastrada com este e-mail.";
            }

            // Expiry phrases are tested before the invalid-token phrases, so a message containing
            // both is reported as expired.
            if (msg.IndexOf("otp_expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("token is expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("token has expired", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Código expirado. Solicite um novo código.";
            }

            if (msg.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("token is invalid", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Código inválido. Verifique o código digitado ou solicite um novo.";
            }

            if (msg.IndexOf("email not confirmed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "E-mail ainda não confirmado. Verifique sua caixa de entrada.";
            }

            if (msg.IndexOf("invalid format", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("unable to validate email", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Formato de e-mail inválido.";
            }

            if (msg.IndexOf("session expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("jwt expired", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Sua sessão expirou. Solicite o código novamente.";
            }

            // Unrecognized messages are returned untranslated.
            return msg;
        }
    }
}
