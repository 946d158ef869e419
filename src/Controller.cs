namespace AlreVex;

// The whole app, without the window. One printer, one computer.
public sealed class Controller {
  readonly IPlatform platform;
  readonly Uri server;
  readonly string file;
  readonly Settings settings;
  string? token;

  public event Action? Changed;
  public event Action? NeedsAttention;

  public bool Connected => token != null;
  public string Branch => settings.Branch;
  public string Printer => settings.Printer;
  public bool PrinterFound { get; private set; }
  public IReadOnlyList<string> Printers { get; private set; } = Array.Empty<string>();
  public bool Unsupported { get; private set; }
  public Paper Paper => Papers.Parse(settings.LabelSize).GetValueOrDefault();
  public Func<Update, Task>? Install { get; set; }

  /// <summary>
  /// Held only in memory, so a restart needs a new test before confirming. An empty name never
  /// counts.
  /// </summary>
  public bool Tested => testedPrinter.Length > 0 && testedPrinter == Printer;
  string testedPrinter = "";
  /// <summary>
  /// Saved in settings and tied to the printer name, so choosing another printer drops it.
  /// </summary>
  public bool Confirmed => Printer.Length > 0 && settings.ConfirmedPrinter == Printer;
  public bool Auto => Confirmed && settings.AutoPrint;
  public bool Offline { get; private set; }
  public bool Connecting { get; private set; }
  public bool Printing { get; private set; }
  public Printed? Printed { get; private set; }
  public bool Ready => Connected && PrinterFound && Auto && !Offline;

  /// <summary>
  /// Checks run in order, so the first unmet condition is the one shown.
  /// </summary>
  public (string Title, string Detail, Tone Tone) Status {
    get {
      if (!Connected) return ("Not connected", "Connect this computer to start printing labels.", Tone.Waiting);
      if (Offline) return ("Can't reach DrariRo", "Check the internet connection. Trying again…", Tone.Bad);
      if (Printer.Length == 0) return ("Choose a printer", "Pick your label printer below.", Tone.Waiting);
      if (!PrinterFound) return ("Printer not found", "Windows can't find " + Printer + ". Check it, or choose another printer.", Tone.Bad);
      if (!Confirmed) return ("Check a test label", "Print one and check it before turning on auto-print.", Tone.Waiting);
      if (!Auto) return ("Auto-print is off", "New labels won't print on this computer.", Tone.Waiting);
      return ("Ready to print", "You can close this window. Labels will keep printing.", Tone.Good);
    }
  }

  public bool OpensAtLogin => platform.OpensAtLogin;
  public bool Animations => platform.Animations;
  public string Message { get; private set; } = "";

  public Controller(IPlatform platform, Uri server, string settingsFile) {
    this.platform = platform;
    this.server = server;
    file = settingsFile;
    settings = Settings.Load(file);
    token = platform.LoadToken();
    LoadPrinters();
  }

  Api Api => new(server, token);

  public void LoadPrinters() {
    Printers = platform.Printers();
    PrinterFound = Printer.Length > 0 && Printers.Contains(Printer);
    // Only a definite false marks the paper unsupported. An unknown answer does not.
    Unsupported = PrinterFound && platform.ListsPaper(Printer, Paper) == false;
    Changed?.Invoke();
  }

  bool Save() {
    try {
      settings.Save(file);
      return true;
    } catch (Exception) {
      Message = "Your choices couldn't be saved on this computer, so they may be lost when the app closes.";
      return false;
    }
  }

  // Polls for work: every two seconds shortly after a label printed, otherwise every four,
  // unless a check asks for another wait; fifteen seconds after an unexpected error.
  public async Task Run() {
    while (true) {
      // For example, a label printed three minutes ago gives 2 seconds. One printed six minutes
      // ago gives 4.
      double wait = Printed is { Time: var time } && DateTime.Now - time < TimeSpan.FromMinutes(5) ? 2 : 4;
      try { if (await CheckOnce() is { } next) wait = next; }
      catch (Exception) { wait = 15; }   // an unexpected error must not stop the loop
      if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait));
    }
  }

  // One try: claim a job, print it, report. Returns how long to wait before the next,
  // or null to keep the usual pace.
  public async Task<double?> CheckOnce() {
    // The token and printer are captured first because the awaits below let Connect, Disconnect or
    // ChoosePrinter run in between. Later checks compare against these copies.
    var current = token;
    if (current is null) return null;   // not connected

    var printer = Printer;
    // The list is read on every check, so a printer that is plugged in or removed is noticed.
    var installed = printer.Length > 0
      && await Task.Run(platform.Printers) is var found && found.Contains(printer);

    // Returning 0 skips the delay in Run, so the check starts again at once with the new state.
    if (token != current || Printer != printer) return 0;   // changed while checking
    if (installed != PrinterFound) LoadPrinters();
    if (!installed) return null;

    try {
      var (done, reply) = await Worker.RunOnce(Api, Auto, platform, printer);
      // The pairing changed during the request, so this reply belongs to the old one and is
      // dropped.
      if (token != current) return null;
      Offline = false;

      // The server's label size overrides the local one, and support is checked again for the new
      // size.
      if (reply.LabelSize is { } paper && paper != Paper) {
        settings.LabelSize = paper.Name();
        Save();
        Unsupported = PrinterFound && platform.ListsPaper(Printer, Paper) == false;
      }
      // Updates are only tried on a check that printed nothing, so a job is never held up by an
      // install.
      if (done is null && reply.Update is { } update) await TryUpdate(update);
      if (done is not null) {
        var sent = done.Status == PrintStatus.Sent;
        Printed = new Printed(done.Order, sent, DateTime.Now);
        Message = sent ? "" : $"{done.Order}: {done.Error} Check DrariRo Settings.";
      }
      Changed?.Invoke();
      // After a job, 0 asks for the next one straight away. With no job, the usual 2 or 4 second
      // pace applies.
      return done is null ? null : 0;
    } catch (AppError error) when (error.Status == 401) {
      // A 401 means the pairing is gone. It is only forgotten if no new pairing replaced it
      // meanwhile.
      if (token == current) Forget(error.Message);
      return null;
    } catch (Exception) {
      if (token != current) return null;
      Offline = true;
      Changed?.Invoke();
      return 15;
    }
  }

  async Task TryUpdate(Update update) {
    if (Install is null || DateTime.Now < nextUpdateTry) return;
    // The next try is set before installing, so a hanging or failing install is retried at most
    // hourly.
    nextUpdateTry = DateTime.Now.AddHours(1);
    try {
      await Install(update);
    } catch (Updater.CantReplace) {
      Message = $"Version {update.Version} is ready. To get updates automatically, quit DrariRo Print, move it out of the zip to a folder of your own (such as Documents), then open it from there.";
      // An update that can't replace the app is not tried again while it runs.
      nextUpdateTry = DateTime.MaxValue;
    } catch (Exception) {
      // Tried again in an hour.
    }
  }
  DateTime nextUpdateTry = DateTime.MinValue;

  void Forget(string message) {
    platform.ClearToken();
    token = null;
    Offline = false;
    Printed = null;
    settings.AutoPrint = false;   // never print for a pairing that has gone
    Message = "";
    Save();
    // Set after Save, so this message replaces any save-failure text.
    Message = message;
    Changed?.Invoke();
    NeedsAttention?.Invoke();
  }

  // Pairing: a complete code is exchanged for a token that is saved on this computer.
  public static bool CodeLooksComplete(string? code)
    => (code ?? "").Count(char.IsLetterOrDigit) == 8;

  public async Task Connect(string code) {
    if (Connecting || Connected || !CodeLooksComplete(code)) return;
    Connecting = true;
    Message = "";
    Changed?.Invoke();
    try {
      var (paired, branch) = await new Api(server, null).Pair(code, Environment.MachineName);
      try {
        platform.SaveToken(paired);   // an unsaveable token isn't used, or it would be forgotten on restart
      } catch (Exception) {
        Message = "The connection couldn't be saved on this computer. Remove this computer in DrariRo Settings, then try a new code.";
        return;
      }
      token = paired;
      Offline = false;
      settings.Branch = branch;
      settings.AutoPrint = false;   // confirm the printer and test label before printing starts
      Save();
      LoadPrinters();
    } catch (Exception error) {
      Message = error is AppError ? error.Message : "Can't reach DrariRo. Check the internet connection, then try again.";
    } finally {
      Connecting = false;
      Changed?.Invoke();
    }
  }

  public async Task Disconnect() {
    // Both are read before Forget clears the token and auto-print. An Api made afterwards would
    // carry no token.
    var turnsAutoPrintOff = Auto;
    var api = Api;
    Forget("Disconnected. Remove this computer in DrariRo Settings too.");
    // The server is only told when auto-print was actually on.
    if (!turnsAutoPrintOff) return;
    try { await api.Next(false); } catch (Exception) {
      // The local change is already in place.
    }
  }

  public void ChoosePrinter(string name) {
    if (name == Printer) return;
    settings.Printer = name;
    settings.AutoPrint = false;   // a different printer has not been checked
    settings.ConfirmedPrinter = "";
    testedPrinter = "";
    Message = "";
    Save();
    LoadPrinters();
  }

  public void SetAuto(bool on) {
    if (on && !Confirmed) return;
    settings.AutoPrint = on;
    Message = "";
    Save();
    Changed?.Invoke();
  }

  // Prints a test label on the chosen printer, so the user can watch it come out.
  public async Task PrintTest() {
    if (Printing || !PrinterFound) return;
    var printer = Printer;
    Printing = true;
    Message = "";
    Changed?.Invoke();
    PrintResult result;
    try {
      result = await Task.Run(() => platform.Print(printer, MiniPdf.TestLabel(printer, Paper), "DrariRo test label"));
    } catch (Exception) {
      result = new PrintResult(PrintStatus.Unsure);
    }
    Printing = false;
    if (result.Status == PrintStatus.Sent) {
      // Only counts if the printer wasn't changed while the test was printing.
      if (printer == Printer) testedPrinter = printer;
    } else Message = result.Status == PrintStatus.Failed ? result.Error : "The test label may not have been sent. Check the printer.";
    Changed?.Invoke();
  }

  // Record the printer as confirmed by the user. Auto-print remains their separate
  // choice; print a test again if they change the printer.
  public void ConfirmTest() {
    if (!Tested) return;
    settings.ConfirmedPrinter = Printer;
    Message = "";
    Save();
    Changed?.Invoke();
  }

  public void SetOpensAtLogin(bool on) {
    Message = "";
    try { platform.OpensAtLogin = on; } catch (Exception) { Message = "That couldn't be changed in Windows."; }
    Changed?.Invoke();
  }
}

// An error the server said, as opposed to one where it could not be reached.
public sealed class AppError : Exception {
  public int Status { get; }
  /// <summary>
  /// Status stays 0 unless the server gave one.
  /// </summary>
  public AppError(string message, int status = 0) : base(message) => Status = status;
}
