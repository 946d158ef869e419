namespace AlreVex;

using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// What the app remembers between runs.
/// </summary>
/// <remarks>
/// One small JSON file. With AutoPrint off nothing happens on its own; turned on, the app takes a
/// job the moment it sees one and prints it to the printer below.
/// </remarks>
public sealed class Settings
{
    /// <summary>Which printer, if not the one Windows has marked as the default.</summary>
    public string Printer { get; set; } = "";

    /// <summary>The printer the user has confirmed printing to.</summary>
    public string ConfirmedPrinter { get; set; } = "";

    /// <summary>What the app is called to the server.</summary>
    public string Branch { get; set; } = "";

    /// <summary>What size the app believes the printer has loaded, as a code.</summary>
    public string LabelSize { get; set; } = "4x6";

    /// <summary>Print jobs as they arrive, rather than waiting for a button.</summary>
    public bool AutoPrint { get; set; }

    /// <summary>Where settings live on this machine.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrariRo Print");

    /// <summary>The saved settings; the defaults if there are none yet or they can't be read.</summary>
    public static Settings Load(string? file)
    {
        try
        {
            // A null path, a missing or unreadable file, and bad JSON all give the defaults. A
            // file holding JSON null deserializes to null, hence the ?? new().
            return file != null ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save(string? file)
    {
        // A null path means there is nowhere to save, so nothing happens.
        if (file is null) return;
        // The "!" assumes the path has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Atomically, so a failure mid-write (disk full, power) can't leave a file that won't
        // deserialize – which would silently clear the token on the next start.
        File.WriteAllText(file + ".new", JsonSerializer.Serialize(this));
        // Until this rename the old file is left whole. A crash before it leaves only a stray
        // ".new" file, which the next save overwrites.
        File.Move(file + ".new", file, overwrite: true);
    }
}
