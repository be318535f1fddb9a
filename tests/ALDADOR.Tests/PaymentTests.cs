using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Payment jobs: billing profile and plan checkout by PIX, family purchase by card, the CPF/CNPJ rule, payment history.</summary>
public class PaymentTests
{
    /// <summary>
    /// CPF in the formatted form written to the billing profile; the gateway is expected to accept
    /// it, unlike the number tried in the Pix test.
    /// </summary>
    private const string Cpf = "123.456.789-09";

    private static async Task<UserProfile> SignedInUserAsync()
    {
        string email = $"p{Guid.NewGuid():N}@teste.example";
        TestEnvironment.Backend.State.CreateUser(email, "segredo1", new JObject { ["full_name"] = "Carla Dias" }, confirmed: true);
        var signIn = await SupabaseAuthService.SignInAsync(email, "segredo1");
        Assert.True(signIn.Success, signIn.ErrorMessage);
        // The profile returned by sign-in, from which the tests take id, email, name and billing
        // fields.
        return signIn.Profile;
    }

    [Fact]
    public async Task PlanCheckoutByPix_AfterTheBillingProfile_StaysPendingUntilPaid_ThenTheProfileReadsPro()
    {
        var user = await SignedInUserAsync();
        var session = SessionStorageService.LoadSession()!;
        // A new account has no billing data; after the update the profile is read back from the
        // backend to check that it is now complete.
        Assert.False(user.IsBillingProfileComplete);
        Assert.True(await SupabaseAuthService.UpdateProfileAsync(user.Id, session.AccessToken, user.FullName, Cpf, "11988887777",
            "01001-000", "Rua B", "20", "", "Sé", "São Paulo", "SP"));
        user = (await SupabaseAuthService.GetProfileAsync(user.Id, session.AccessToken))!;
        Assert.True(user.IsBillingProfileComplete);

        var pix = await MercadoPagoService.CreatePixPaymentAsync(19.90m, "Assinatura BIM Pro - ALDADOR", user.Email, user.FullName, user.CpfCnpj, null, null);
        Assert.True(pix.Success, pix.ErrorMessage);
        Assert.True(pix.PaymentId > 0 && pix.Status == "pending" && pix.DateOfExpiration > DateTime.UtcNow);
        // The QR payload must carry the amount with a dot, as 19.90.
        Assert.Contains("19.90", pix.QrCode);
        // Decodes the base64 image and compares its first four bytes with the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(pix.QrCodeBase64)[..4]);
        // Two polls stay pending, so asking for the status never approves the payment on its own,
        // and the plan is still Free.
        for (int poll = 0; poll < 2; poll++)
            Assert.True((await MercadoPagoService.GetPaymentStatusAsync(pix.PaymentId)).IsPending);
        Assert.Equal("Free", (await SupabaseAuthService.GetProfileAsync(user.Id, session.AccessToken))!.PlanType);

        // Approval here uses the transaction id, while the card test approves by external
        // reference.
        BillingTestSupport.Approve(pix.TransactionId);
        var status = await MercadoPagoService.GetPaymentStatusAsync(pix.PaymentId);
        Assert.True(status.IsApproved && status.PaymentId == pix.PaymentId);
        // After the approved status query the profile must read Pro and be eligible for it.
        var paid = (await SupabaseAuthService.GetProfileAsync(user.Id, session.AccessToken))!;
        Assert.True(paid.PlanType == "Pro" && paid.IsEligibleForPro);
    }

    [Fact]
    public async Task FamilyPurchaseByCard_FindsNothingPaidUntilApproved_ThenTheFamilyIsBoughtAndDistributed()
    {
        var user = await SignedInUserAsync();
        const string assetCode = "FAM-MESA-004";

        // The checkout address is expected on the stub's base URL, and an external reference must
        // be set for the searches below.
        var preference = await MercadoPagoService.CreateCardPreferenceAsync(24.90m, "Compra Família Mesa de Jantar Oval - ALDADOR", user.Email, user.FullName, null, assetCode);
        Assert.True(preference.Success, preference.ErrorMessage);
        Assert.StartsWith(TestEnvironment.Backend.BaseUrl, preference.InitPoint);
        Assert.False(string.IsNullOrEmpty(preference.ExternalReference));
        var search = await MercadoPagoService.SearchPaymentByExternalReferenceAsync(preference.ExternalReference);
        // Before approval the search still succeeds but reports pending with PaymentId 0, and
        // neither purchases nor distribution see the asset as bought.
        Assert.True(search.Success && search.IsPending && !search.IsApproved && search.PaymentId == 0);
        await PurchasesService.Instance.SyncWithCloudAsync();
        Assert.False(PurchasesService.Instance.IsPurchased(assetCode));
        Assert.False((await FamilyDistributionService.Instance.RequestDistributionAsync(assetCode))!.Success);

        BillingTestSupport.Approve(preference.ExternalReference);
        search = await MercadoPagoService.SearchPaymentByExternalReferenceAsync(preference.ExternalReference);
        Assert.True(search.IsApproved && search.PaymentId > 0);
        // Counts PurchasesChanged over one sync: exactly one raise is expected when the asset
        // becomes purchased, and the handler is removed so later syncs aren't counted.
        int changes = 0;
        EventHandler count = (_, _) => changes++;
        PurchasesService.Instance.PurchasesChanged += count;
        await PurchasesService.Instance.SyncWithCloudAsync();
        PurchasesService.Instance.PurchasesChanged -= count;
        Assert.True(PurchasesService.Instance.IsPurchased(assetCode));
        Assert.Equal(1, changes);
        Assert.True((await FamilyDistributionService.Instance.RequestDistributionAsync(assetCode))!.Success);
    }

    [Fact]
    public async Task Pix_WithoutCpfCnpj_FailsWithTheCpfCnpjMessage_AndAWrongOneIsRefusedByTheGateway()
    {
        var user = await SignedInUserAsync();
        // An empty CPF/CNPJ fails with an error message that mentions CPF/CNPJ.
        var missing = await MercadoPagoService.CreatePixPaymentAsync(19.90m, "Assinatura BIM Pro - ALDADOR", user.Email, user.FullName, "", null, null);
        Assert.False(missing.Success);
        Assert.Contains("CPF/CNPJ", missing.ErrorMessage);

        // A well-formed but wrong number is refused, and the gateway's error text comes back
        // unchanged.
        var wrong = await MercadoPagoService.CreatePixPaymentAsync(19.90m, "Assinatura BIM Pro - ALDADOR", user.Email, user.FullName, "123.456.789-01", null, null);
        Assert.False(wrong.Success);
        Assert.Equal("Invalid user identification number", wrong.ErrorMessage);
    }

    [Fact]
    public async Task PaymentHistory_RecordsPerUser_NewestFirst_AndIsKeptOnDisk()
    {
        await SignedInUserAsync();
        var history = PaymentHistoryService.Instance;
        // The freshly signed-in user starts with no history.
        Assert.Empty(history.GetHistory());
        history.RecordPayment(1001, "Assinatura BIM Pro", 19.90m, "PIX", "Aprovado", "Assinatura BIM Pro confirmada via Mercado Pago");
        history.RecordPayment(1002, "Compra Família Poltrona", 49.90m, "Cartão de Crédito (Mercado Pago)", "Aprovado", "Aquisição avulsa da família Poltrona");

        // A new instance reads from disk, so both entries were saved; the later payment is listed
        // first.
        var listed = new PaymentHistoryService().GetHistory();
        Assert.Equal(new long[] { 1002, 1001 }, listed.Select(t => t.MercadoPagoPaymentId));
        Assert.Equal(("Compra Família Poltrona", 49.90m, "Cartão de Crédito (Mercado Pago)", "Aprovado"),
            (listed[0].PlanName, listed[0].Amount, listed[0].PaymentMethod, listed[0].Status));

        // Signing in another user switches the singleton to that user's empty history.
        await SignedInUserAsync();
        Assert.Empty(history.GetHistory());
    }
}
