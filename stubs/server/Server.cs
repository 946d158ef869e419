// Stand-in for the DrariRo label server, which can't be had here: a small web app on loopback that
// answers the calls DrariRo Print's Api and Updater make, in the shapes they read, and no others.
// On start it makes a connection code and prints it; that code pairs once. Tokens live in memory,
// so a restarted stand-in has forgotten every computer.
// Options: --urls http://127.0.0.1:PORT; --jobs FOLDER, where each PDF dropped is a label to print,
// its file name being the order; --label-size 4x6 or A4; --branch NAME; --update ZIP with
// --update-version VERSION, to offer that build to every other version.
using System.Security.Cryptography;
using System.Text.Json;

namespace StandIn;

public sealed class Server
{
    const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public string Code { get; } = string.Concat(RandomNumberGenerator.GetItems<char>(Letters, 8));
    public WebApplication App { get; }

    readonly object gate = new();
    readonly HashSet<string> tokens = [];
    readonly HashSet<string> handedOut = [];
    readonly Dictionary<string, string> jobs = [];
    bool paired;

    public static void Main(string[] args) => new Server(args).App.Run();

    public Server(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        App = builder.Build();
        var options = builder.Configuration;
        var folder = Directory.CreateDirectory(options["jobs"] ?? "jobs").FullName;
        var labelSize = options["label-size"] ?? "4x6";
        var branch = options["branch"] ?? "Main Street";
        var zip = options["update"];
        var update = zip is null ? null : new
        {
            version = options["update-version"] ?? "",
            url = "/downloads/" + Path.GetFileName(zip),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))),
            bytes = new FileInfo(zip).Length,
        };
        Console.WriteLine($"Connection code: {Code[..4]}-{Code[4..]}; jobs: drop PDFs into {folder}");

        App.MapPost("/print/pair", (JsonElement body) =>
        {
            var code = string.Concat(Text(body, "pairingCode").Where(char.IsLetterOrDigit)).ToUpperInvariant();
            lock (gate)
            {
                if (paired || code != Code)
                {
                    return Results.Json(new { error = "That connection code isn't right. Get a new code in DrariRo Settings." },
                        statusCode: 400);
                }

                paired = true;
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens.Add(token);
                Console.WriteLine($"Paired {Text(body, "name")}.");
                return Results.Json(new { token, branchName = branch });
            }
        });

        App.MapPost("/print/next", (HttpRequest request, JsonElement body) => Paired(request, () =>
        {
            object? job = null;
            if (body.TryGetProperty("autoPrint", out var auto) && auto.ValueKind == JsonValueKind.True)
            {
                var file = Directory.GetFiles(folder, "*.pdf").Where(file => !handedOut.Contains(file))
                    .OrderBy(File.GetLastWriteTimeUtc).ThenBy(file => file, StringComparer.Ordinal).FirstOrDefault();
                if (file is not null)
                {
                    var id = Guid.NewGuid().ToString("N");
                    handedOut.Add(file);
                    jobs[id] = file;
                    job = new { id, orderName = Path.GetFileNameWithoutExtension(file) };
                }
            }

            return Results.Json(new { labelSize, job, update = update?.version == Text(body, "version") ? null : update });
        }));

        App.MapPost("/print/label", (HttpRequest request, JsonElement body) => Paired(request, () =>
            jobs.TryGetValue(Text(body, "id"), out var file)
                ? Results.File(File.ReadAllBytes(file), "application/pdf")
                : Results.Json(new { error = "That label isn't waiting to print." }, statusCode: 404)));

        App.MapPost("/print/report", (HttpRequest request, JsonElement body) => Paired(request, () =>
        {
            var order = jobs.TryGetValue(Text(body, "id"), out var file) ? Path.GetFileNameWithoutExtension(file) : Text(body, "id");
            Console.WriteLine($"Report: {order} {Text(body, "status")} {Text(body, "error")}".TrimEnd());
            return Results.Json(new { });
        }));

        App.MapGet("/downloads/{name}", (string name) =>
            zip is not null && name == Path.GetFileName(zip) ? Results.File(Path.GetFullPath(zip), "application/zip") : Results.NotFound());
    }

    /// <summary>Runs the call for a paired computer's Bearer token; anything else gets 401.</summary>
    IResult Paired(HttpRequest request, Func<IResult> call)
    {
        var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
        lock (gate)
        {
            return tokens.Contains(token) ? call()
                : Results.Json(new { error = "This computer isn't connected to DrariRo. Connect it again with a new code." },
                    statusCode: 401);
        }
    }

    static string Text(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}
