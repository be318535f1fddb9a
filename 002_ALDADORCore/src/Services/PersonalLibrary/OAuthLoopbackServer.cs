/*
 * Receives the OAuth redirect on the user's own machine. The sign-in page sends the browser to
 * RedirectUri (a fixed port on 127.0.0.1, the address to register in the Google and Dropbox app
 * consoles); WaitForAuthorizationCodeAsync listens there, answers the browser with a page saying
 * the tab can be closed, and returns the code from the query string, or null when the user denied
 * access or the time ran out.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    public static class OAuthLoopbackServer
    {
        public const int Port = 53117;

        public static string RedirectUri => $"http://127.0.0.1:{Port}/";

        public static async Task<string?> WaitForAuthorizationCodeAsync(int timeoutSeconds)
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add(RedirectUri);
            listener.Start();
            var deadline = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                while (true)
                {
                    var contextTask = listener.GetContextAsync();
                    if (await Task.WhenAny(contextTask, deadline) != contextTask)
                        return null;

                    var context = await contextTask;
                    string? code = context.Request.QueryString["code"];
                    string? error = context.Request.QueryString["error"];

                    // Requests carrying neither (a browser asking for /favicon.ico) are answered
                    // and the wait goes on.
                    string message = !string.IsNullOrEmpty(code)
                        ? "Autorização concluída. Você já pode fechar esta aba e voltar ao Revit."
                        : !string.IsNullOrEmpty(error)
                            ? "Autorização negada. Você já pode fechar esta aba."
                            : "Aguardando autorização...";
                    byte[] page = Encoding.UTF8.GetBytes($"<html><head><meta charset=\"utf-8\"><title>ALDADOR</title></head><body style=\"font-family:sans-serif\"><h2>ALDADOR</h2><p>{message}</p></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = page.Length;
                    await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
                    context.Response.Close();

                    if (!string.IsNullOrEmpty(code)) return code;
                    if (!string.IsNullOrEmpty(error)) return null;
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
