/*
 * Runs the account flows against the test backend reached through TestEnvironment.Backend, as the
 * add-in's views would. Each test registers under a new unique address and reads the confirmation
 * link or recovery code from the backend's recorded outbox, not from a mailbox. It then drives
 * SupabaseAuthService and the shared UserService.Instance. The UserService singleton and the
 * stored session outlive each test, so tests that use them clear CurrentUser themselves and remove
 * their event handlers in finally blocks. SignedInUserAsync is the shared setup: it leaves a
 * confirmed user signed in, with a stored session.
 */
using Xunit;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;

namespace ALDADOR.Tests;

/// <summary>Account jobs: register, sign in, stay signed in, recover the password, edit the profile, reset e-mail.</summary>
public class AccountTests
{
    /// <summary>
    /// This single client serves the whole class. Its only job is fetching mailed confirmation
    /// links, which is what makes the backend mark an address as confirmed.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// A GUID in N format is 32 hex digits with no dashes, so every address is new. This keeps the
    /// duplicate-registration rule from tripping across tests that share one backend state.
    /// </summary>
    private static string NewEmail() => $"u{Guid.NewGuid():N}@teste.example";

    /// <summary>
    /// Last picks the newest matching mail, so a later mail of the same kind to the same address
    /// wins. If no such mail was sent, Last throws, and the test fails at the point where the mail
    /// was expected.
    /// </summary>
    private static MailMessage LastMail(string to, string kind) =>
        TestEnvironment.Backend.State.Outbox.Last(m => m.To == to && m.Kind == kind);

    /// <summary>Registers, clicks the mailed link and signs in, as the auth view does.</summary>
    private static async Task<(string Email, string Id, string Token)> SignedInUserAsync(string password = "segredo1")
    {
        string email = NewEmail();
        await SupabaseAuthService.SignUpAsync("Maria Silva", email, password);
        (await Http.GetAsync(LastMail(email, "signup").Link)).EnsureSuccessStatusCode();
        var signIn = await SupabaseAuthService.SignInAsync(email, password);
        // The ErrorMessage is passed as the assertion text so a failed setup shows the backend's
        // refusal instead of a bare false.
        Assert.True(signIn.Success, signIn.ErrorMessage);
        // The id and token are returned so callers can act as this user, or try this user's token
        // against another user's row.
        return (email, signIn.Profile.Id, signIn.AccessToken);
    }

    [Fact]
    public async Task Register_IsPendingUntilTheMailedLinkConfirms_AndADuplicateIsRefused()
    {
        string email = NewEmail();
        var signUp = await SupabaseAuthService.SignUpAsync("Maria Silva", email, "segredo1");
        // The account exists but cannot be used yet: there is no access token, and the profile is
        // not authenticated until the mailed link is followed.
        Assert.True(signUp.Success && signUp.NeedsEmailConfirmation && signUp.AccessToken == null && !signUp.Profile.IsAuthenticated);

        (await Http.GetAsync(LastMail(email, "signup").Link)).EnsureSuccessStatusCode();
        var signIn = await SupabaseAuthService.SignInAsync(email, "segredo1");
        Assert.True(signIn.Success);
        // The profile keeps the id given at registration and the name passed to SignUpAsync, and
        // it starts on the Free plan.
        Assert.Equal((signUp.Profile.Id, "Maria Silva", "Free"), (signIn.Profile.Id, signIn.Profile.FullName, signIn.Profile.PlanType));

        // A second registration with the same address is refused even with a different name and
        // password. The message checked is the user-facing text.
        var again = await SupabaseAuthService.SignUpAsync("Outra Pessoa", email, "outra123");
        Assert.False(again.Success);
        Assert.Equal("Este e-mail já está cadastrado no ALDADOR.", again.ErrorMessage);
    }

    [Fact]
    public async Task SignIn_GivesProfileAndStoredSession_RefusesWrongPassword_AndReportsUnconfirmedAccount()
    {
        string email = NewEmail();
        await SupabaseAuthService.SignUpAsync("João Lima", email, "segredo1");
        var unconfirmed = await SupabaseAuthService.SignInAsync(email, "segredo1");
        // The right password on an unconfirmed account still fails, but it sets
        // NeedsEmailConfirmation, so the caller can tell this case apart from bad credentials.
        Assert.True(!unconfirmed.Success && unconfirmed.NeedsEmailConfirmation);
        (await Http.GetAsync(LastMail(email, "signup").Link)).EnsureSuccessStatusCode();

        var wrong = await SupabaseAuthService.SignInAsync(email, "errada99");
        // A wrong password neither succeeds nor gets reported as an unconfirmed account.
        Assert.False(wrong.Success || wrong.NeedsEmailConfirmation);
        Assert.Equal("E-mail ou senha incorretos.", wrong.ErrorMessage);

        var ok = await SupabaseAuthService.SignInAsync(email, "segredo1");
        // SignInAsync only returns the profile. The test assigns it to the shared UserService
        // itself, and only that assignment makes IsLoggedIn true.
        UserService.Instance.CurrentUser = ok.Profile;
        Assert.True(UserService.Instance.IsLoggedIn);
        Assert.Equal(("João Lima", email, "Free"), (ok.Profile.FullName, ok.Profile.Email, ok.Profile.PlanType));
        // A successful sign-in also saves the session and the last e-mail used. TryAutoLoginAsync
        // reads these later.
        var session = SessionStorageService.LoadSession()!;
        Assert.Equal((ok.Profile.Id, ok.AccessToken, email), (session.UserId, session.AccessToken, SessionStorageService.GetLastEmail()));
    }

    [Fact]
    public async Task StaySignedIn_UsesTheStoredSession_RefreshingAnExpiredToken()
    {
        var (_, id, _) = await SignedInUserAsync();
        var users = UserService.Instance;
        // With CurrentUser cleared, only the stored session is left, as on a fresh start of the
        // add-in.
        users.CurrentUser = null;
        var flips = new List<bool>();
        // Every login and logout notification is recorded here, so the final assertion can check
        // their exact order.
        users.AuthStateChanged += flips.Add;
        try
        {
            Assert.True(await users.TryAutoLoginAsync());
            Assert.Equal(id, users.CurrentUser!.Id);

            // The hour has passed: the server no longer takes the token and the stored session says so.
            var stored = SessionStorageService.LoadSession()!;
            // The token is expired on the server and ExpiresAt is pushed into the past locally.
            // Both sides then agree the token is dead, so auto-login has to go through the refresh
            // token.
            TestEnvironment.Backend.State.ExpireAccessToken(stored.AccessToken);
            stored.ExpiresAt = DateTime.UtcNow.AddMinutes(-5);
            SessionStorageService.SaveSession(stored);
            users.CurrentUser = null;
            Assert.True(await users.TryAutoLoginAsync());
            var refreshed = SessionStorageService.LoadSession()!;
            // The refreshed session is saved back with a new access token and an expiry in the
            // future.
            Assert.True(refreshed.AccessToken != stored.AccessToken && refreshed.ExpiresAt > DateTime.UtcNow);

            // A refresh token already used cannot sign in again.
            users.CurrentUser = null;
            // Saving the old session again puts back the refresh token that was already exchanged
            // in the step above. The backend refuses it a second time, so auto-login fails and no
            // user is left.
            SessionStorageService.SaveSession(stored);
            Assert.False(await users.TryAutoLoginAsync());
            Assert.False(users.IsLoggedIn);
            // The order is: signed in by the first auto-login, cleared at the second step, signed
            // in after the refresh, cleared again. The failed last attempt adds no entry.
            Assert.Equal(new[] { true, false, true, false }, flips);
        }
        finally
        {
            // UserService.Instance outlives this test, so a handler left attached would keep
            // recording the user changes made by other tests.
            users.AuthStateChanged -= flips.Add;
        }
    }

    [Fact]
    public async Task RecoverPassword_WithTheMailedCode_ThenSignInWithTheNewPassword()
    {
        var (email, _, _) = await SignedInUserAsync("segredo1");
        Assert.True((await SupabaseAuthService.SendPasswordResetCodeAsync(email)).Success);
        string code = LastMail(email, "recovery").Code!;
        // Recovery mails a six-digit numeric code, not a link.
        Assert.Matches("^[0-9]{6}$", code);

        // This picks a code that must differ from the real one: 000000, unless the real code is
        // 000000, in which case 111111.
        var wrong = await SupabaseAuthService.VerifyPasswordResetCodeAsync(email, code == "000000" ? "111111" : "000000");
        Assert.False(wrong.Success);
        Assert.StartsWith("Código inválido ou expirado", wrong.ErrorMessage);

        var verified = await SupabaseAuthService.VerifyPasswordResetCodeAsync(email, code);
        Assert.True(verified.Success && !string.IsNullOrEmpty(verified.AccessToken));
        // A code works only once, so verifying it a second time fails.
        Assert.False((await SupabaseAuthService.VerifyPasswordResetCodeAsync(email, code)).Success);
        // Even with a valid recovery token, setting the current password again is refused.
        Assert.Equal("A nova senha deve ser diferente da senha anterior.",
            (await SupabaseAuthService.UpdateUserPasswordAsync(verified.AccessToken, "segredo1")).ErrorMessage);
        Assert.True((await SupabaseAuthService.UpdateUserPasswordAsync(verified.AccessToken, "novaSenha9")).Success);

        // Once the password has changed, the old one gets the generic bad-credentials message.
        Assert.Equal("E-mail ou senha incorretos.", (await SupabaseAuthService.SignInAsync(email, "segredo1")).ErrorMessage);
        Assert.True((await SupabaseAuthService.SignInAsync(email, "novaSenha9")).Success);
    }

    [Fact]
    public async Task EditProfile_SavesNameBillingAndAvatar_ButNotThePlan_AndOnlyOnTheOwnRow()
    {
        // Two users are created so that the second user's token can be tried against the first
        // user's row at the end.
        var (_, otherId, otherToken) = await SignedInUserAsync();
        var (_, id, token) = await SignedInUserAsync();
        var users = UserService.Instance;
        users.CurrentUser = (await SupabaseAuthService.GetProfileAsync(id, token))!;
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        string avatar = "data:image/png;base64," + Convert.ToBase64String(png);

        // The name has extra spaces and the state is lowercase, to check that they are stored
        // trimmed and upper-cased. Passing planType Pro checks that the client cannot change the
        // plan, which stays Free.
        Assert.True(await SupabaseAuthService.UpdateProfileAsync(id, token, " Ana Souza ", "123.456.789-01", "11999990000",
            "01001-000", "Rua A", "10", "", "Centro", "São Paulo", "sp", avatar, planType: "Pro", profession: "Arquiteto(a)"));
        // A named delegate is used so it can be removed after the refresh. Exactly one
        // ProfileChanged is expected from one refresh.
        int changes = 0;
        Action<ALDADOR.Core.Models.UserProfile?> count = _ => changes++;
        users.ProfileChanged += count;
        await users.RefreshProfileAsync();
        users.ProfileChanged -= count;

        var p = users.CurrentUser!;
        Assert.Equal(1, changes);
        Assert.Equal(("Ana Souza", "123.456.789-01", "11999990000", "01001-000", "Rua A", "10", "", "Centro", "São Paulo", "SP", "Arquiteto(a)"),
            (p.FullName, p.CpfCnpj, p.Phone, p.PostalCode, p.Street, p.AddressNumber, p.Complement, p.Neighborhood, p.City, p.State, p.Profession));
        Assert.Equal("Free", p.PlanType);
        Assert.Equal(avatar, p.AvatarUrl);
        // The data-URL avatar is also written to a file named after the user id under the avatars
        // folder, and the file holds the decoded bytes.
        Assert.Equal(Path.Combine(TestEnvironment.AldadorDir, "avatars", id + ".png"), p.AvatarImagePath);
        Assert.Equal(png, File.ReadAllBytes(p.AvatarImagePath!));

        // A downgrade scheduled in the plans window is kept on this computer across a re-read and the next start.
        var due = DateTime.UtcNow.AddDays(20);
        (p.ScheduledDowngradePlan, p.DowngradeEffectiveDate) = ("BIM Free", due);
        // RefreshProfileAsync and TryAutoLoginAsync both replace CurrentUser with a freshly read
        // profile. The saved downgrade must be applied again after each one.
        users.SaveScheduledDowngrade(p);
        await users.RefreshProfileAsync();
        Assert.Equal(("BIM Free", due), (users.CurrentUser!.ScheduledDowngradePlan, users.CurrentUser.DowngradeEffectiveDate));
        users.CurrentUser = null;
        Assert.True(await users.TryAutoLoginAsync());
        Assert.Equal(("BIM Free", due), (users.CurrentUser!.ScheduledDowngradePlan, users.CurrentUser.DowngradeEffectiveDate));
        (p.ScheduledDowngradePlan, p.DowngradeEffectiveDate) = ("BIM Free", DateTime.UtcNow.AddDays(-1));
        users.SaveScheduledDowngrade(p);
        await users.RefreshProfileAsync();
        Assert.Equal<(string?, DateTime?)>((null, null), (users.CurrentUser!.ScheduledDowngradePlan, users.CurrentUser.DowngradeEffectiveDate));

        // Another user's row is neither visible nor changed.
        Assert.Null(await SupabaseAuthService.GetProfileAsync(otherId, token));
        await SupabaseAuthService.UpdateProfileAsync(otherId, token, "Invasor");
        // The other user's own token still sees the name given at registration.
        Assert.Equal("Maria Silva", (await SupabaseAuthService.GetProfileAsync(otherId, otherToken))!.FullName);
    }

    [Fact]
    public async Task ResetEmailFromProfile_MailsACode()
    {
        var (email, _, _) = await SignedInUserAsync();
        // The outbox is counted before the call, so Single proves that this call sent exactly one
        // mail.
        int before = TestEnvironment.Backend.State.Outbox.Count;
        // This method sends a recovery mail carrying a six-digit code, the same kind of mail the
        // recovery test reads.
        Assert.True(await SupabaseAuthService.SendPasswordResetEmailAsync(email));
        var mail = TestEnvironment.Backend.State.Outbox.Skip(before).Single();
        Assert.Equal((email, "recovery"), (mail.To, mail.Kind));
        Assert.Matches("^[0-9]{6}$", mail.Code);
    }
}
