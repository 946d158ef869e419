using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;

namespace AlreVex;

/// <summary>Installs builds the server offers: downloads the zip, checks it,
/// puts the new files beside the running ones, and starts it again.</summary>
public static class Updater
{
    /// <summary>The running app couldn't replace its own files.</summary>
    public sealed class CantReplace() : Exception(
        "This copy of the app can't update itself where it is.");

    /// <summary>The executable's file name inside the update zip.</summary>
    public const string ExeName = "DrariRo Print.exe";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// ToString(3) keeps major.minor.build, e.g. "1.4.2"; an assembly without a version reports
    /// "0.0.0".
    /// </summary>
    public static string CurrentVersion
        => typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Fails with the same message the install will use.</summary>
    public static void CheckFolder(string exe)
    {
        var folder = Path.GetFullPath(Path.GetDirectoryName(exe)!);
        // A copy running from under the temp folder is refused even when that folder is writable.
        if (folder.StartsWith(Path.GetFullPath(Path.GetTempPath()),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new CantReplace();
        }

        // A fresh Guid name keeps the probe from touching an existing file.
        var probe = Path.Combine(folder, $".update-check-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception)
        {
            throw new CantReplace();
        }
    }

    /// <param name="u">The update the server offered; its bytes are hashed
    /// before unpacking. Nothing is replaced until then.</param>
    /// <param name="server">The server the update's address is resolved
    /// against; the download must stay on it.</param>
    /// <remarks>Download failure, wrong hash, corrupt zip, or missing
    /// executable: the old files stay and the caller shows the message.</remarks>
    public static async Task Install(Update u, Uri server, string exe, string workFolder)
    {
        var bad = new AppError("The update couldn't be checked, so it wasn't installed.");

        // The same-origin path and the server's own hash and size are the
        // whole contract: wrong bytes, an outside address, or a surprising
        // wire size all fail here, before anything is renamed.
        if (!u.Url.StartsWith("/downloads/", StringComparison.Ordinal)
            || u.Url.Contains("..", StringComparison.Ordinal)
            || u.Sha256.Length != 64 || u.Bytes is <= 0 or > 200_000_000)
        {
            throw bad;
        }

        // A path starting with "/" replaces the server's own path and keeps its scheme, host and
        // port. The check below still catches any address that leaves the server.
        var address = new Uri(server, u.Url);
        if (address.Scheme != server.Scheme || address.Host != server.Host
            || address.Port != server.Port)
        {
            throw bad;
        }

        // Before anything is downloaded.
        CheckFolder(exe);
        // A folder left by an earlier failed run is cleared; ExtractToDirectory throws when a
        // target file already exists.
        if (Directory.Exists(workFolder))
        {
            Directory.Delete(workFolder, true);
        }

        Directory.CreateDirectory(workFolder);
        try
        {
            var zip = await Http.GetByteArrayAsync(address);
            // ToHexString gives uppercase, so the hash comparison ignores case.
            if (zip.Length != u.Bytes
                || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip))
                    .Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw bad;
            }

            var files = Path.Combine(workFolder, "files");
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                archive.ExtractToDirectory(files);
            }

            // There must be exactly one executable. None fails with the usual message; two make
            // SingleOrDefault throw. Either way, nothing has been renamed yet.
            var update = Directory.GetFiles(files, ExeName, SearchOption.AllDirectories)
                             .SingleOrDefault()
                         ?? throw bad;
            // An executable under 1,000,000 bytes is refused.
            if (new FileInfo(update).Length < 1_000_000)
            {
                throw bad;
            }

            // A running process can be renamed, but not overwritten or
            // deleted; the next launch can delete this file later.
            var old = exe + ".old";

            // A missing .old is not an error; one left by an earlier update is cleared so the Move
            // can't collide.
            File.Delete(old);
            File.Move(exe, old);
            try
            {
                File.Move(update, exe);
            }
            catch (Exception)
            {
                // The first rename worked, so the rename-back works; if it
                // somehow fails too, the old process still runs from `old`.
                File.Move(old, exe);
                throw;
            }

            var folder = Path.GetDirectoryName(update)!;
            foreach (var file in Directory.GetFiles(folder))
            {
                var target = Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileName(file));
                try
                {
                    File.Copy(file, target, true);
                }
                // A file the running app holds can't be overwritten, which is harmless only when it
                // already holds the update's bytes. One that can't be read fails the filter too, and
                // so counts as outdated.
                catch (Exception) when (File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(file)))
                {
                }
                catch (Exception)
                {
                    // The new executable must not run beside an outdated file, so the old one is
                    // put back and the install fails.
                    File.Move(old, exe, true);
                    throw;
                }
            }
        }
        finally
        {
            // A cleanup failure is swallowed so it can't replace the install's own result or
            // exception.
            try
            {
                Directory.Delete(workFolder, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>The new process waits out the old one (--after-update) so two
    /// printer daemons never run together.</summary>
    public static void Restart(string exe)
        => Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            ArgumentList = { "--background", "--after-update", Environment.ProcessId.ToString() },
        });

    /// <summary>After a successful start: if we were started by our own
    /// installer, wait for that old process to let go of its files.</summary>
    public static void AfterUpdate(string[] args, string? exe)
    {
        // Expects "--after-update <pid>". A missing or non-numeric pid skips the wait, but .old is
        // still deleted.
        var at = Array.IndexOf(args, "--after-update");
        if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var pid))
        {
            try
            {
                using var old = Process.GetProcessById(pid);
                // Waits at most 30 seconds. If the process is already gone, GetProcessById throws,
                // which is ignored.
                old.WaitForExit(30_000);
            }
            catch (Exception)
            {
            }
        }

        if (exe is null)
        {
            return;
        }

        try
        {
            // If the old process still holds the file, deletion fails and the next launch tries
            // again.
            File.Delete(exe + ".old");
        }
        catch (Exception)
        {
        }
    }
}
