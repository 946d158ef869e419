using System.Runtime.CompilerServices;
using AlreVex;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using StandIn;

[assembly: AvaloniaTestApplication(typeof(Tests.Setup))]
// One token file, one registry and one printer folder for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class Setup
{
    public static readonly string Root = Directory.CreateTempSubdirectory("drariro tests ").FullName;

    /// <summary>Settings, token, registry, printed pages and the temp folder all go under a folder of this run's.</summary>
    [ModuleInitializer]
    public static void Isolate()
    {
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "printers.txt"), Path.Combine(Root, "printers.txt"));
        Environment.SetEnvironmentVariable("DRARIRO_PRINTERS", Path.Combine(Root, "printers.txt"));
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHarfBuzz().UseHeadless(new() { UseHeadlessDrawing = false });

    public static string Folder() => Directory.CreateTempSubdirectory("drariro ").FullName;

    /// <summary>The pages a printer has put out so far.</summary>
    public static string[] Pages(string printer)
        => Directory.Exists(Path.Combine(Root, printer)) ? Directory.GetFiles(Path.Combine(Root, printer)).Order().ToArray() : [];

    /// <summary>A BMP's size, and how many of its dots are black (palette entry 1).</summary>
    public static (int Width, int Height, int Black) Bmp(string file)
    {
        var data = File.ReadAllBytes(file);
        int width = BitConverter.ToInt32(data, 18), height = Math.Abs(BitConverter.ToInt32(data, 22));
        var stride = (width + 31) / 32 * 4;
        var black = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                black += data[BitConverter.ToInt32(data, 10) + y * stride + x / 8] >> (7 - x % 8) & 1;
        return (width, height, black);
    }

    /// <summary>A controller as App makes it: over WindowsPlatform, with no saved token.</summary>
    public static Controller Controller(Uri server, string? settings = null)
    {
        new WindowsPlatform().ClearToken();
        return new Controller(new WindowsPlatform(), server, settings ?? Path.Combine(Folder(), "settings.json"));
    }

    /// <summary>A controller as App makes it, connected with the stand-in's code.</summary>
    public static async Task<Controller> Connected(Running server)
    {
        var app = Controller(server.Uri);
        await app.Connect(server.Code);
        return app;
    }

    /// <summary>Connected, with the label printer tested and confirmed, and auto-print on.</summary>
    public static async Task<Controller> Ready(Running server)
    {
        var app = await Connected(server);
        app.ChoosePrinter("Label Printer");
        await app.PrintTest();
        app.ConfirmTest();
        app.SetAuto(true);
        return app;
    }

    /// <summary>A zip of the given files, each marked executable as a Unix zip tool would.</summary>
    public static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var memory = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var (name, data) in files)
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = 0b111_101_101 << 16;
                using var stream = entry.Open();
                stream.Write(data);
            }
        }

        return memory.ToArray();
    }

    /// <summary>A folder for a copy of the app to replace, outside the temp folder.</summary>
    public static string AppFolder() => Directory.CreateDirectory(Path.Combine(Root, "copies", Guid.NewGuid().ToString("N"))).FullName;

    public static byte[] Label(string content = "0 g 40 200 200 120 re f\n") => MiniPdf.Page(288, 432, content);
}

/// <summary>The server stand-in on a free loopback port, with each request it was sent.</summary>
public sealed class Running : IAsyncDisposable
{
    public Server Server { get; }
    public string Jobs { get; } = Setup.Folder();
    public List<string> Requests { get; } = [];
    public Uri Uri => new(Server.App.Urls.First() + "/");
    public string Code => Server.Code;

    Running(string[] options)
    {
        Server = new Server(["--urls", "http://127.0.0.1:0", "--jobs", Jobs, "--Logging:LogLevel:Default", "Warning", .. options]);
        Server.App.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            context.Request.Body.Position = 0;
            lock (Requests) Requests.Add(context.Request.Path + " " + body);
            await next();
        });
    }

    public static async Task<Running> Start(params string[] options)
    {
        var running = new Running(options);
        await running.Server.App.StartAsync();
        return running;
    }

    public async ValueTask DisposeAsync() => await Server.App.DisposeAsync();
}

/// <summary>A server that answers every request with the given status and body.</summary>
public sealed class Canned : IAsyncDisposable
{
    readonly WebApplication app;
    public Uri Uri => new(app.Urls.First() + "/");

    Canned(int status, byte[] body)
    {
        var builder = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        app = builder.Build();
        app.Run(async context =>
        {
            context.Response.StatusCode = status;
            await context.Response.Body.WriteAsync(body);
        });
    }

    public static async Task<Canned> Start(int status, byte[] body)
    {
        var canned = new Canned(status, body);
        await canned.app.StartAsync();
        return canned;
    }

    public static Task<Canned> Start(int status, string body) => Start(status, System.Text.Encoding.UTF8.GetBytes(body));

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
