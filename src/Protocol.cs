namespace AlreVex;

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>How one print went, and for which order.</summary>
public sealed record Done(string Order, PrintStatus Status, string? Error);

/// <summary>The one HTTP conversation with DrariRo.</summary>
public sealed class Api(Uri server, string? token)
{
    public static readonly Uri Live = new(Environment.GetEnvironmentVariable("DRARIRO_SERVER") ?? "https://drariro.example/");

    /// <summary>
    /// One client for the app's whole life. The 40-second timeout covers every call, label
    /// downloads included.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(40),
    };

    async Task<byte[]> Post(string step, object body)
    {
        // Resolved against the server URI, so "print/…" stays under the server's path only when
        // that URI ends with a slash, as Live does.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "print/" + step));
        // Pairing happens before there is a token, so the header is left off then.
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request);
        // The body is read before the status is checked, because a failed reply may carry a JSON
        // "error" message.
        var data = await response.Content.ReadAsByteArrayAsync();
        var status = (int)response.StatusCode;
        // Only 200 counts as success. Every other code, even another 2xx, throws.
        if (status == 200) return data;

        string? message = null;
        try
        {
            // Text gives null unless the root is an object with a string "error", so other JSON
            // falls back to the generic message.
            message = Text(JsonDocument.Parse(data).RootElement, "error");
        }
        catch (JsonException)
        {
            // HTML, or nothing at all.
        }
        throw new AppError(message ?? $"DrariRo could not be reached ({status}).", status);
    }

    static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    static JsonElement Json(byte[] data)
    {
        try
        {
            return JsonDocument.Parse(data).RootElement;
        }
        catch (JsonException)
        {
            throw new AppError("Unexpected reply from DrariRo.");
        }
    }

    /// <summary>Exchanges a pairing code for the app's token.</summary>
    public async Task<(string Token, string BranchName)> Pair(string code, string name)
    {
        // A missing token is an error, but a missing branch name just becomes "".
        var reply = Json(await Post("pair", new { pairingCode = code, name }));
        return (Text(reply, "token") ?? throw new AppError("Unexpected reply from DrariRo."),
            Text(reply, "branchName") ?? "");
    }

    /// <summary>Which queue to print, if any.</summary>
    /// <remarks>
    /// The request says what machine and version this is. The server also answers with a newer
    /// version, when there is one.
    /// </remarks>
    public async Task<Reply> Next(bool autoPrint)
    {
        var reply = Json(await Post("next", new { autoPrint, platform = "windows", version = Updater.CurrentVersion }));
        // A reply that is JSON but not an object, such as null or an array, means no job, no paper
        // and no update.
        if (reply.ValueKind != JsonValueKind.Object) return new(null, null, null);

        // A job without a string id counts as no job.
        var job = reply.TryGetProperty("job", out var j) && Text(j, "id") is { } id
            ? new Job(id, Text(j, "orderName") ?? "")
            : null;

        Update? update = null;
        // An update is offered only when all four fields are present with the right types, and
        // bytes fits in a long.
        if (reply.TryGetProperty("update", out var u) &&
            Text(u, "version") is { } version && Text(u, "url") is { } url &&
            Text(u, "sha256") is { } sha && u.TryGetProperty("bytes", out var b) &&
            b.ValueKind == JsonValueKind.Number && b.TryGetInt64(out var bytes))
            update = new(version, url, sha, bytes);

        return new(job, Papers.Parse(Text(reply, "labelSize")), update);
    }

    /// <summary>The queue's label as a PDF.</summary>
    public Task<byte[]> Label(string id) => Post("label", new { id, labelSizes = new[] { "4x6", "A4" } });

    /// <summary>
    /// How the print went.
    /// </summary>
    /// <remarks>
    /// Tried up to five times, waiting a little longer after each failure.
    /// </remarks>
    public async Task Report(string id, PrintStatus status, string? error)
    {
        // Waits 2, 4, 6, 8 and 10 seconds, 30 in all. After the fifth failure the method returns
        // without throwing.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                // For example, PrintStatus.Failed is sent as "FAILED".
                await Post("report", new { id, status = status.ToString().ToUpperInvariant(), error });
                return;
            }
            catch (Exception)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
            }
        }
    }
}

/// <summary>One pass at the job: poll, fetch and print.</summary>
public static class Worker
{
    /// <summary>Null when there was nothing to print.</summary>
    public static async Task<(Done? Done, Reply Reply)> RunOnce(Api api, bool autoPrint, IPlatform platform, string printer)
    {
        var reply = await api.Next(autoPrint);
        // The reply is still returned, so the caller gets the paper size and any update even when
        // there is no job.
        if (reply.Job is not { } job) return (null, reply);

        PrintResult result;
        try
        {
            var pdf = await api.Label(job.Id);
            // Printing can take seconds; keep it off the caller's thread.
            result = await Task.Run(() => platform.Print(printer, pdf, "DrariRo label"));
        }
        catch (Exception e)
        {
            // Only AppError messages are passed on. Any other exception gets this fixed text.
            result = new(PrintStatus.Failed, e is AppError ? e.Message : "The label could not be downloaded.");
        }

        // Runs whether or not printing worked. Report never throws, so the Done is always
        // returned.
        await api.Report(job.Id, result.Status, result.Error);
        return (new(job.OrderName, result.Status, result.Error), reply);
    }
}
