/*
 * Test-only payer and webhook: marks the payment of an external reference approved (paying a card
 * preference first creates its payment, as the buyer finishing the checkout page would) and then
 * writes what the real backend does on an approved payment: the family purchase when the charge
 * carries an asset_code, otherwise the plan on the user's profile for 30 days. The stand-in itself
 * has no way to approve anything.
 */
using Newtonsoft.Json.Linq;
using ALDADOR.Stubs.Backend;

namespace ALDADOR.Tests;

internal static class BillingTestSupport
{
    public static void Approve(string externalReference)
    {
        var state = TestEnvironment.Backend.State;
        lock (state.Sync)
        {
            var payments = state.Table("mp_payments");
            var payment = payments.FirstOrDefault(p => p.Value<string>("external_reference") == externalReference);
            if (payment == null)
            {
                var preference = state.Table("mp_preferences").Single(p => p.Value<string>("external_reference") == externalReference);
                payment = new JObject
                {
                    ["id"] = payments.Select(p => p.Value<long>("id")).DefaultIfEmpty(1_000_000_000).Max() + 1,
                    ["date_created"] = BackendState.Now(),
                    ["description"] = preference["items"]![0]!["title"],
                    ["payment_method_id"] = "master",
                    ["external_reference"] = externalReference,
                    ["metadata"] = preference["metadata"]
                };
                payments.Add(payment);
            }
            payment["status"] = "approved";
            payment["status_detail"] = "accredited";

            string userId = payment.SelectToken("metadata.user_id")!.ToString();
            string? assetCode = payment.SelectToken("metadata.asset_code")?.ToString();
            if (!string.IsNullOrEmpty(assetCode))
                state.Table("purchases").Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["user_id"] = userId, ["asset_code"] = assetCode, ["created_at"] = BackendState.Now() });
            else
            {
                var profile = state.Table("profiles").Single(p => p.Value<string>("id") == userId);
                profile["plan_type"] = "Pro";
                profile["plan_expires_at"] = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
        }
    }
}
