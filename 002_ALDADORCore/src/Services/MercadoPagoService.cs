/*
 * Talks to Mercado Pago's REST API for the checkout window: creates a PIX payment (QR code and
 * copy-paste code), creates a Checkout Pro preference for card payments (the init point the
 * browser opens), reads a payment's status by id and finds the payment made for a preference by
 * its external reference. The API address comes from the ALDADOR_MERCADOPAGO_URL setting. Each
 * charge carries the signed-in user's id and, for a single-family purchase, the family's asset
 * code in its metadata, so the backend can grant the plan or the family once it is approved; the
 * client itself never grants anything. Failures come back as results with Success false and an
 * ErrorMessage.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Core.Services
{
    public static class MercadoPagoService
    {
        /// <summary>
        /// Read once when the class is first used; the trailing slash is trimmed because every path
        /// passed to SendAsync begins with "/".
        /// </summary>
        private static readonly string ApiUrl = (Environment.GetEnvironmentVariable("ALDADOR_MERCADOPAGO_URL") ?? "https://api.mercadopago.com").TrimEnd('/');

        private const string AccessToken = "YOUR_MERCADOPAGO_ACCESS_TOKEN";

        /// <summary>
        /// One client reused by every request.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public static async Task<PixPaymentResult> CreatePixPaymentAsync(decimal amount, string description, string email, string fullName, string cpfCnpj, string? externalReference, string? assetCode)
        {
            // Only digits are kept, so a masked tax id with dots, slash and dash keeps just its 11
            // or 14 digits.
            string taxId = Regex.Replace(cpfCnpj ?? string.Empty, @"\D", "");
            // An id with no digits fails here, before any request is sent.
            if (taxId.Length == 0)
            {
                return new PixPaymentResult { Success = false, ErrorMessage = "CPF/CNPJ obrigatório para pagamento via Pix." };
            }

            // Splits at the first space only: "x y z" gives first name "x" and last name "y z";
            // one word leaves the last name empty.
            var nameParts = (fullName ?? string.Empty).Trim().Split(' ', 2);
            // A caller-supplied reference is kept; otherwise a new one is made, and the result's
            // TransactionId reads it back from the response.
            var body = new JObject
            {
                ["transaction_amount"] = amount,
                ["description"] = description,
                ["payment_method_id"] = "pix",
                ["external_reference"] = externalReference ?? NewExternalReference(),
                ["payer"] = new JObject
                {
                    ["email"] = email,
                    ["first_name"] = nameParts[0],
                    ["last_name"] = nameParts.Length > 1 ? nameParts[1] : string.Empty,
                    ["identification"] = new JObject { ["type"] = taxId.Length > 11 ? "CNPJ" : "CPF", ["number"] = taxId }
                },
                ["metadata"] = BuildMetadata(assetCode)
            };

            // SendAsync throws on a non-success status or a bad body, and the catch turns that
            // into Success false with its message.
            try
            {
                var json = await SendAsync(HttpMethod.Post, "/v1/payments", body);
                // Null when the response has no PIX data, which leaves the QR code, its base64
                // image and the ticket URL null.
                var transactionData = json.SelectToken("point_of_interaction.transaction_data");
                return new PixPaymentResult
                {
                    Success = true,
                    PaymentId = json.Value<long>("id"),
                    TransactionId = json.Value<string>("external_reference") ?? string.Empty,
                    Status = json.Value<string>("status") ?? string.Empty,
                    StatusDetail = json.Value<string>("status_detail") ?? string.Empty,
                    QrCode = transactionData?.Value<string>("qr_code"),
                    QrCodeBase64 = transactionData?.Value<string>("qr_code_base64"),
                    TicketUrl = transactionData?.Value<string>("ticket_url"),
                    DateOfExpiration = json.Value<DateTime?>("date_of_expiration")
                };
            }
            catch (Exception ex)
            {
                return new PixPaymentResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        public static async Task<MercadoPagoPreferenceResult> CreateCardPreferenceAsync(decimal amount, string description, string email, string fullName, string? externalReference, string? assetCode)
        {
            // Held locally so the result carries the reference even when the response omits it.
            string reference = externalReference ?? NewExternalReference();
            var body = new JObject
            {
                ["items"] = new JArray(new JObject
                {
                    ["title"] = description,
                    ["quantity"] = 1,
                    ["currency_id"] = "BRL",
                    ["unit_price"] = amount
                }),
                ["payer"] = new JObject { ["email"] = email, ["name"] = fullName },
                ["external_reference"] = reference,
                ["metadata"] = BuildMetadata(assetCode)
            };

            try
            {
                // The preference's init point is the page the browser opens; SandboxInitPoint is
                // passed through as the API returns it.
                var json = await SendAsync(HttpMethod.Post, "/checkout/preferences", body);
                return new MercadoPagoPreferenceResult
                {
                    Success = true,
                    TransactionId = reference,
                    PreferenceId = json.Value<string>("id") ?? string.Empty,
                    InitPoint = json.Value<string>("init_point") ?? string.Empty,
                    SandboxInitPoint = json.Value<string>("sandbox_init_point") ?? string.Empty,
                    ExternalReference = json.Value<string>("external_reference") ?? reference
                };
            }
            catch (Exception ex)
            {
                return new MercadoPagoPreferenceResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        public static async Task<PaymentStatusResult> GetPaymentStatusAsync(long paymentId)
        {
            try
            {
                // A GET carries no body, so SendAsync sends it without an idempotency key.
                return ToStatus(await SendAsync(HttpMethod.Get, $"/v1/payments/{paymentId}", null));
            }
            catch (Exception ex)
            {
                return new PaymentStatusResult { Success = false, PaymentId = paymentId, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// The newest payment made with the reference; with none yet, the result is pending.
        /// </summary>
        public static async Task<PaymentStatusResult> SearchPaymentByExternalReferenceAsync(string externalReference)
        {
            try
            {
                // Sorted by creation date, newest first, so the first result is the latest attempt
                // for that reference, which is URL-escaped.
                var json = await SendAsync(HttpMethod.Get,
                    $"/v1/payments/search?external_reference={Uri.EscapeDataString(externalReference)}&sort=date_created&criteria=desc", null);
                // A missing or empty results array counts as not yet paid: Success true with
                // status "pending", not an error.
                var payment = (json["results"] as JArray)?.OfType<JObject>().FirstOrDefault();
                return payment != null
                    ? ToStatus(payment)
                    : new PaymentStatusResult { Success = true, TransactionId = externalReference, Status = "pending" };
            }
            catch (Exception ex)
            {
                return new PaymentStatusResult { Success = false, TransactionId = externalReference, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Shared by the status lookup and the search; missing status strings become empty strings.
        /// </summary>
        private static PaymentStatusResult ToStatus(JObject payment) => new PaymentStatusResult
        {
            Success = true,
            PaymentId = payment.Value<long>("id"),
            TransactionId = payment.Value<string>("external_reference") ?? string.Empty,
            Status = payment.Value<string>("status") ?? string.Empty,
            StatusDetail = payment.Value<string>("status_detail") ?? string.Empty
        };

        /// <summary>
        /// user_id is null when no session is stored; asset_code is null for a plan purchase.
        /// </summary>
        private static JObject BuildMetadata(string? assetCode) => new JObject
        {
            ["user_id"] = SessionStorageService.LoadSession()?.UserId,
            ["asset_code"] = assetCode
        };

        /// <summary>
        /// Gives "ALDADOR-" followed by 32 hex digits, since format "N" drops the dashes.
        /// </summary>
        private static string NewExternalReference() => "ALDADOR-" + Guid.NewGuid().ToString("N");

        private static async Task<JObject> SendAsync(HttpMethod method, string path, JObject? body)
        {
            using var request = new HttpRequestMessage(method, ApiUrl + path);
            request.Headers.Add("Authorization", $"Bearer {AccessToken}");
            if (body != null)
            {
                // A fresh key on every call with a body, so a repeated call from the UI counts as
                // a new charge, not a replay.
                request.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString());
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }

            using var response = await HttpClient.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // The error text comes from the response's "message" field when the body is JSON with
            // one; otherwise it names the status, e.g. "Mercado Pago respondeu 401.".
            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                try { message = JObject.Parse(text).Value<string>("message"); } catch { }
                throw new HttpRequestException(message ?? $"Mercado Pago respondeu {(int)response.StatusCode}.");
            }
            // A success body that is not a JSON object throws here, and the public methods report
            // it as a failure.
            return JObject.Parse(text);
        }
    }
}
