/*
 * Stand-in for Mercado Pago's payments and Checkout Pro preferences API (the host in the
 * ALDADOR_MERCADOPAGO_URL setting): POST /v1/payments creates a PIX payment (payer identification
 * checked, a PIX copy-paste code, a QR image and an expiry), GET /v1/payments/{id} reads one,
 * GET /v1/payments/search lists the payments of an external reference, POST /checkout/preferences
 * creates a preference whose init point is a page on this server. Nobody can pay here: every
 * payment stays pending and a preference alone has no payment. Payments and preferences live in
 * the mp_payments and mp_preferences tables, which no client may read or write through /rest/v1.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace ALDADOR.Stubs.Backend;

public static class MercadoPagoStandIn
{
    public static void Map(WebApplication app, BackendState state)
    {
        var closed = new TablePolicy { CanRead = (_, _) => false, CanWrite = (_, _) => false, CanInsert = (_, _) => false };
        foreach (var table in new[] { "mp_payments", "mp_preferences" })
        {
            state.Table(table);
            state.Policies[table] = closed;
        }

        app.MapPost("/v1/payments", async (HttpRequest req) =>
        {
            // Any bearer token with something after the scheme is accepted; Mercado Pago checks
            // that the access token is valid.
            if (!HasToken(req)) return Unauthorized();
            var body = await Reply.ReadBodyAsync(req) as JObject ?? new JObject();
            decimal amount = body.Value<decimal?>("transaction_amount") ?? 0;
            var id = body.SelectToken("payer.identification") as JObject;
            if (amount <= 0) return BadRequest("transaction_amount attribute can't be null");
            if (body.Value<string>("payment_method_id") != "pix") return BadRequest("payment_method_id not supported");
            if (string.IsNullOrWhiteSpace(body.SelectToken("payer.email")?.ToString())) return BadRequest("payer.email must be a valid email");
            if (id == null || !ValidTaxId(id.Value<string>("type"), id.Value<string>("number") ?? "")) return BadRequest("Invalid user identification number");

            lock (state.Sync)
            {
                var payments = state.Table("mp_payments");
                long paymentId = payments.Select(p => p.Value<long>("id")).DefaultIfEmpty(1_000_000_000).Max() + 1;
                string pixCode = PixCode(amount, "MP" + paymentId);
                var payment = new JObject
                {
                    ["id"] = paymentId,
                    ["status"] = "pending",
                    ["status_detail"] = "pending_waiting_transfer",
                    ["date_created"] = BackendState.Now(),
                    ["date_of_expiration"] = DateTime.UtcNow.AddHours(24).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["transaction_amount"] = amount,
                    ["description"] = body["description"],
                    ["payment_method_id"] = "pix",
                    ["external_reference"] = body["external_reference"],
                    ["payer"] = body["payer"],
                    ["metadata"] = body["metadata"],
                    ["point_of_interaction"] = new JObject
                    {
                        ["type"] = "PIX",
                        ["transaction_data"] = new JObject { ["qr_code"] = pixCode, ["qr_code_base64"] = QrPng(pixCode) }
                    }
                };
                payments.Add(payment);
                return Reply.Json(payment, 201);
            }
        });

        app.MapGet("/v1/payments/search", (HttpRequest req) =>
        {
            if (!HasToken(req)) return Unauthorized();
            string? reference = req.Query["external_reference"];
            bool ascending = req.Query["criteria"] == "asc";
            lock (state.Sync)
            {
                var found = state.Table("mp_payments").Where(p => reference == null || p.Value<string>("external_reference") == reference);
                // Only external_reference and criteria are read; sort, limit and offset are
                // ignored, so every match comes back even though paging reports a limit of 30 and
                // an offset of 0.
                found = ascending ? found.OrderBy(p => p.Value<string>("date_created")) : found.OrderByDescending(p => p.Value<string>("date_created"));
                var results = new JArray(found.Select(p => p.DeepClone()));
                return Reply.Json(new JObject { ["paging"] = new JObject { ["total"] = results.Count, ["limit"] = 30, ["offset"] = 0 }, ["results"] = results });
            }
        });

        app.MapGet("/v1/payments/{id}", (HttpRequest req, string id) =>
        {
            if (!HasToken(req)) return Unauthorized();
            lock (state.Sync)
            {
                var payment = state.Table("mp_payments").FirstOrDefault(p => p["id"]?.ToString() == id);
                return payment != null ? Reply.Json(payment) : Error(404, "not_found", "Payment not found");
            }
        });

        app.MapPost("/checkout/preferences", async (HttpRequest req) =>
        {
            if (!HasToken(req)) return Unauthorized();
            var body = await Reply.ReadBodyAsync(req) as JObject ?? new JObject();
            if (body["items"] is not JArray { Count: > 0 } items || items.Any(i => i["title"] == null || i["unit_price"] == null))
                return BadRequest("items needed");

            string prefId = "1000000000-" + Guid.NewGuid();
            var preference = new JObject
            {
                ["id"] = prefId,
                ["items"] = items,
                ["payer"] = body["payer"],
                ["external_reference"] = body["external_reference"] ?? "",
                ["metadata"] = body["metadata"],
                ["date_created"] = BackendState.Now(),
                ["init_point"] = $"{state.BaseUrl}/checkout/v1/redirect?pref_id={prefId}",
                ["sandbox_init_point"] = $"{state.BaseUrl}/checkout/v1/redirect?pref_id={prefId}&sandbox=true"
            };
            lock (state.Sync) state.Table("mp_preferences").Add(preference);
            return Reply.Json(preference, 201);
        });

        // The page the browser opens: it shows what is being bought, and offers no way to pay.
        app.MapGet("/checkout/v1/redirect", (string pref_id) =>
        {
            lock (state.Sync)
            {
                var item = state.Table("mp_preferences").FirstOrDefault(p => p.Value<string>("id") == pref_id)?["items"]?[0];
                if (item == null) return Results.NotFound();
                string price = item.Value<decimal>("unit_price").ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
                return Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(item.Value<string>("title"))}</h1><p>R$ {price}</p>" +
                    "<p>Pagamento indisponível neste ambiente.</p></body></html>", "text/html", Encoding.UTF8);
            }
        });
    }

    private static bool HasToken(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ") && req.Headers.Authorization.ToString().Length > 7;

    private static IResult Unauthorized() => Error(401, "unauthorized", "invalid access token");

    private static IResult BadRequest(string message) => Error(400, "bad_request", message);

    private static IResult Error(int status, string error, string message) =>
        Reply.Json(new JObject { ["message"] = message, ["error"] = error, ["status"] = status, ["cause"] = new JArray() }, status);

    /// <summary>CPF (11 digits) or CNPJ (14 digits) with both check digits right.</summary>
    private static bool ValidTaxId(string? type, string n)
    {
        int len = type == "CNPJ" ? 14 : type == "CPF" ? 11 : -1;
        if (n.Length != len || !n.All(char.IsAsciiDigit) || n.Distinct().Count() == 1) return false;
        for (int k = len - 2; k < len; k++)
        {
            int sum = 0;
            for (int i = 0; i < k; i++) sum += (n[i] - '0') * (len == 11 ? k + 1 - i : (k - i - 1) % 8 + 2);
            if (n[k] - '0' != (sum % 11 < 2 ? 0 : 11 - sum % 11)) return false;
        }
        return true;
    }

    /// <summary>The QR image of a PIX copy-paste code, as base64 PNG.</summary>
    private static string QrPng(string pixCode)
    {
        using var data = new QRCodeGenerator().CreateQrCode(pixCode, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(4));
    }

    /// <summary>The PIX copy-paste code (BR Code): EMV fields for the receiver, amount and txid, closed by a CRC16.</summary>
    private static string PixCode(decimal amount, string txid)
    {
        static string F(string id, string value) => id + value.Length.ToString("00") + value;
        string code = F("00", "01") + F("01", "12") + F("26", F("00", "br.gov.bcb.pix") + F("01", "pagamentos@aldador.example"))
            + F("52", "0000") + F("53", "986") + F("54", amount.ToString("0.00", CultureInfo.InvariantCulture))
            + F("58", "BR") + F("59", "ALDADOR") + F("60", "SAO PAULO") + F("62", F("05", txid)) + "6304";
        ushort crc = 0xFFFF;
        foreach (byte b in Encoding.ASCII.GetBytes(code))
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return code + crc.ToString("X4");
    }
}
