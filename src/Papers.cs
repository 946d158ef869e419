namespace AlreVex;

public sealed record Job(string Id, string OrderName);

// The latest label: which order, whether it was sent, and when.
public sealed record Printed(string Order, bool Sent, DateTime Time);

public static class Papers {
  public static string Name(this Paper p) => p == Paper.A4 ? "A4" : "4x6";

  // Page sizes in points.
  public static (double W, double H) Points(this Paper p) =>
    p == Paper.A4 ? (595.28, 841.89) : (288, 432);

  /// <summary>
  /// Matching is exact and case-sensitive. Anything else gives null.
  /// </summary>
  public static Paper? Parse(string? s) => s switch { "4x6" => Paper.FourBySix, "A4" => Paper.A4, _ => null };

  // Portrait and landscape both count, within ten points.
  public static Paper? Of(double w, double h) {
    // Sorting the sides makes 432 by 288 match FourBySix too.
    var x = Math.Min(w, h); var y = Math.Max(w, h);
    foreach (var p in new[] { Paper.FourBySix, Paper.A4 }) {
      var (pw, ph) = p.Points();
      if (Math.Abs(x - pw) <= 10 && Math.Abs(y - ph) <= 10) return p;
    }
    return null;
  }
}

public sealed record Reply(Job? Job, Paper? LabelSize, Update? Update);
public sealed record Update(string Version, string Url, string Sha256, long Bytes);
public sealed record PrintResult(PrintStatus Status, string Error = "");
