using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalraVik.Windows.Tests;

/// <summary>Drives the program's forms as a user would, from the test thread, on one shared UI thread.</summary>
static class Ui
{
    /// <summary>
    /// The UI thread is started once, on first use of Ui, and shared by all tests.
    /// </summary>
    private static readonly Control marshal = Start();

    private static Control Start()
    {
        Control? created = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new Control();
            created.CreateControl();
            // Reading Handle forces its creation. BeginInvoke needs a handle, and InvokeRequired
            // is false without one.
            _ = created.Handle;
            ready.Set();
            // Wakes the message loop every 100 ms, so that no posted call waits on an idle loop.
            using var heartbeat = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            // This runs a message loop with no form, for the life of the process. As a background
            // thread, it does not keep the test process alive.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return created!;
    }

    internal static T Run<T>(Func<T> action)
    {
        // A call made on the UI thread itself runs directly, since waiting on a post from there
        // would deadlock.
        if (!marshal.InvokeRequired) return action();
        var call = marshal.BeginInvoke(action);
        // A blocked UI thread fails the test after a minute instead of hanging it.
        if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not answer for a minute.");
        return (T)marshal.EndInvoke(call);
    }

    internal static void Run(Action action) => Run(() => { action(); return true; });

    /// <summary>Posts the action, so that a modal dialog that it opens does not block the test.</summary>
    internal static void Post(Action action) => marshal.BeginInvoke(action);

    internal static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    internal static IEnumerable<Control> Visible() =>
        Application.OpenForms.Cast<Form>().Reverse().Where(form => form.Visible).SelectMany(form => All(form).Prepend(form)).Where(control => control.Visible);

    internal static T Find<T>(string textOrName) where T : Control => WaitFor(() =>
        Visible().OfType<T>().FirstOrDefault(control => control.Text == textOrName || control.AccessibleName == textOrName), "« " + textOrName + " »")!;

    internal static void Click(string textOrName)
    {
        var button = Find<ButtonBase>(textOrName);
        WaitFor(() => button.Enabled, textOrName + " enabled");
        // The click is posted, not run, because a modal dialog it opens would hold Run until the
        // dialog closes.
        Post(() => ((IButtonControl)button).PerformClick());
    }

    internal static void Type(string textOrName, string text)
    {
        var box = Find<TextBox>(textOrName);
        Run(() => box.Text = text);
    }

    internal static bool Shows(string fragment) => Visible().Any(control => control.Text.Contains(fragment));

    internal static void Expect(string fragment) => WaitFor(() => Shows(fragment), "« " + fragment + " » on screen");

    /// <summary>Polls the condition on the UI thread until it holds or 30 seconds pass.</summary>
    internal static T WaitFor<T>(Func<T> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(30))
        {
            var result = Run(condition);
            // Null and false both mean "not yet". Any other value, even 0, ends the wait and is
            // returned.
            if (result is not (null or false)) return result;
            Thread.Sleep(100);
        }
        throw new TimeoutException("Waited in vain for " + what + ". On screen: " + string.Join(" | ", Run(() => Visible().Select(control => control.Text).Where(text => text.Length > 0).ToArray())));
    }

    /// <summary>Opens the program's main window on fresh app data unless keepData, and waits until its player is ready.</summary>
    internal static MainForm Open(bool keepData = false)
    {
        string appData = Path.Combine(AppContext.BaseDirectory, "recette-data");
        // The app data is deleted for a fresh start; Restart passes keepData to resume on it.
        if (!keepData && Directory.Exists(appData)) Directory.Delete(appData, true);
        var form = Run(() => { var created = new MainForm(); created.Show(); return created; });
        WaitFor(() => !Shows("Préparation du lecteur multimédia"), "the player");
        return form;
    }

    internal static void Close(Form form) => Run(form.Close);

    internal static void SignIn(string login, string password)
    {
        Type("Identifiant ou adresse électronique", login);
        Type("Mot de passe", password);
        Click("Se connecter");
    }

    /// <summary>Answers the open-file dialog with the given file.</summary>
    internal static void ChooseFile(string file)
    {
        var dialog = WaitFor(() => Visible().OfType<Form>().FirstOrDefault(form => form.Text == "Open"), "the open-file dialog");
        // The file name box is taken as the combo box that is still empty.
        Run(() => All(dialog).OfType<ComboBox>().First(box => box.Text.Length == 0).Text = file);
        Post(() => All(dialog).OfType<Button>().First(button => button.Text == "Open").PerformClick());
    }

    /// <summary>Writes a WAV file of a sine tone, seconds long, at 8 kHz in 16 bits.</summary>
    internal static void WriteTone(string file, int seconds)
    {
        int samples = 8000 * seconds;
        using var writer = new BinaryWriter(File.Create(file));
        // Example: 2 seconds give 16000 samples and 32000 data bytes, so the RIFF size is 32036.
        // The tags are written as ASCII, one byte per character.
        writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVEfmt ".ToCharArray());
        // PCM format 1, mono, 8000 Hz, byte rate 8000 × 2 = 16000, block align 2, 16 bits.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data".ToCharArray()); writer.Write(samples * 2);
        for (int i = 0; i < samples; i++) writer.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 8000)));
    }

    /// <summary>Raises a mouse event on a control as the mouse itself would.</summary>
    internal static void Mouse(Control control, string handler, int x, int y) => Run(() =>
        typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(control, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]));
}

/// <summary>The program's main window, against a portal stand-in of its own.</summary>
sealed class App : IDisposable
{
    internal Portal Portal { get; private set; }
    internal MainForm Form { get; private set; }

    internal App(Portal? portal = null)
    {
        Portal = portal ?? new Portal();
        // The portal is started first, since it sets MEDIA_PORTAL_URL before the window opens.
        Form = Ui.Open();
    }

    /// <summary>Closes the window and opens a new one on the same app data, against a new portal if one is given.</summary>
    internal void Restart(Portal? portal = null)
    {
        Ui.Close(Form);
        // The old portal is disposed only when it is replaced.
        if (portal != null) { Portal.Dispose(); Portal = portal; }
        Form = Ui.Open(keepData: true);
    }

    public void Dispose()
    {
        Ui.Close(Form);
        Portal.Dispose();
    }
}

/// <summary>The portal stand-in, on its own copy of the shipped data and a free loopback port.</summary>
sealed class Portal : IDisposable
{
    private static readonly string Root = FindRoot();
    private readonly Process process;
    internal string Data { get; } = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N"));
    internal string Url { get; }

    internal Portal()
    {
        // Each portal works on its own copy, so a test's writes never touch the shipped data.
        Copy(Path.Combine(Root, "stubs", "media-portal", "data"), Data);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port. The listener is stopped so the server can bind
        // it.
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs", "media-portal", "bin", "Debug", "net10.0", "MediaPortal.dll")}\" --urls {Url} --data \"{Data}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Standard output is drained so the server cannot block on a full pipe.
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Environment.SetEnvironmentVariable("MEDIA_PORTAL_URL", Url);
        using var http = new HttpClient();
        // The server is polled every 100 ms for up to 300 attempts, about 30 seconds. Errors and
        // non-success answers both count as not ready yet.
        for (int attempt = 0; ; attempt++)
        {
            try { if (http.GetAsync(Url + "/downloads/pelvivia-lite-windows.json").Result.IsSuccessStatusCode) break; }
            catch when (attempt < 300) { }
            if (attempt >= 300) throw new TimeoutException("The portal stand-in did not start.");
            Thread.Sleep(100);
        }
    }

    internal void Write(string name, string text) => File.WriteAllText(Path.Combine(Data, name), text);

    /// <summary>
    /// This replaces every assignment with one per file for the test account, with no expiry. The
    /// portal reads the file on each request, so the change applies at once.
    /// </summary>
    internal void Assign(params string[] files) => Write("assignments.json",
        "[" + string.Join(",", files.Select(file => $"{{\"login\":\"camille\",\"file\":\"{file}\",\"expiresAt\":null,\"message\":\"\"}}")) + "]");

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "RalraVik.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        // The copy is deleted only after the server has exited and released its files.
        Directory.Delete(Data, true);
    }
}
