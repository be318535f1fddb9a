/*
 * JSON in and out for the stand-in backend (Newtonsoft, dates kept as the strings they arrive as),
 * and its error replies, which carry the fields the client reads: msg, message, error_code and,
 * for the sign-in service, error_description.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class Reply
{
    public static JToken Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader);
    }

    /// <summary>The request body as JSON, or an empty object when there is none.</summary>
    public static async Task<JToken> ReadBodyAsync(HttpRequest request)
    {
        string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(body) ? new JObject() : Parse(body);
    }

    public static IResult Json(JToken body, int status = 200) =>
        Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string errorCode, string message) => Json(new JObject
    {
        ["code"] = status,
        ["error_code"] = errorCode,
        ["msg"] = message,
        ["message"] = message,
        ["error_description"] = message
    }, status);
}
