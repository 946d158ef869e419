/*
 * Declares what the app needs from the operating system (printer listing and printing, a saved
 * token, starting at login, the animation setting) and its paper, print-status and tone choices.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreVex;

/// <summary>What the app needs from the operating system.</summary>
public interface IPlatform
{
    IReadOnlyList<string> Printers();
    /// <summary>
    /// Null means the answer is unknown, as when the printer is gone or too busy to ask; the print
    /// attempt then decides.
    /// </summary>
    bool? ListsPaper(string printer, Paper paper);
    PrintResult Print(string printer, byte[] pdf, string title);
    string? LoadToken();
    void SaveToken(string token);
    void ClearToken();
    bool OpensAtLogin { get; set; }
    bool Animations { get; }
}

public enum Paper { FourBySix, A4 }
public enum PrintStatus { Sent, Failed, Unsure }

public enum Tone { Good, Waiting, Bad }
