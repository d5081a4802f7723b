/*
 * Sends a mode and a text, tagged with the installation id, to the server's rewrite endpoint and
 * turns every outcome into either rewritten text or a message, never both; texts over `MaxChars`
 * are refused before any request is made.
 */
namespace TypeNegar;

using System.Net.Http.Json;

/// <summary>Calls the server's /api/write endpoint. Returns either the rewritten text or a
/// user-readable failure message.</summary>
internal sealed class WritingClient
{
    private readonly Settings _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(150) };

    /// <summary>
    /// The property name is the JSON field read from the reply.
    /// </summary>
    private sealed record Answer(string? text);

    public WritingClient(Settings settings) => _settings = settings;

    public const int MaxChars = 2000;

    public async Task<(string? Text, string? Error)> RewriteAsync(string mode, string text)
    {
        // The check uses UTF-16 length, so 2000 characters pass and 2001 are refused locally.
        if (text.Length > MaxChars)
            return (null, $"متن انتخاب\u200Cشده بیش از {MaxChars} نویسه است.");
        try
        {
            var payload = new { clientId = WordBankSync.ClientId(_settings).ToString(), mode, text };
            var response = await _http.PostAsJsonAsync(
                _settings.ServerUrl.TrimEnd('/') + "/api/write", payload);
            // 429 and 503 each get their own message; any other non-success status gets a generic
            // one.
            if (response.StatusCode == (System.Net.HttpStatusCode)429)
                return (null, "سهمیه\u200Cی امروز تمام شده است.");
            if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                return (null, "سرور مشغول است؛ چند ثانیه\u200Cی دیگر دوباره امتحان کنید.");
            if (!response.IsSuccessStatusCode)
                return (null, "سرور پاسخ نداد.");
            var answer = await response.Content.ReadFromJsonAsync<Answer>();
            // A missing, empty or whitespace-only text counts as no answer.
            return string.IsNullOrWhiteSpace(answer?.text)
                ? (null, "پاسخی دریافت نشد.")
                : (answer!.text, null);
        }
        catch (TaskCanceledException) { return (null, "پاسخ سرور خیلی طول کشید."); }
        catch (HttpRequestException) { return (null, "اتصال به اینترنت یا سرور برقرار نشد."); }
        catch (System.Text.Json.JsonException) { return (null, "پاسخی دریافت نشد."); }
    }
}
