/*
 * Runs the whole desktop client in one window. It holds a sign-in, recovery, password-change and
 * account-request flow that talks to a JSON web API, and a media library with an embedded LibVLC
 * player. Each view is rebuilt from scratch by Screen, which tears down the previous view, bumps a
 * generation counter and clears shared references such as the field map, list and player controls;
 * async work compares its captured generation to drop results that arrive after the view changed.
 * Guard lets only one user action run at a time through the busy flag, turns failures into status
 * text and signs out on a 401. The bearer token and the remember preference are stored per user
 * with DPAPI, and the Shown event starts LibVLC before trying an automatic sign-in.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace RalraVik.Windows;

public sealed class MainForm : Form
{
    /// <summary>
    /// Default base address when MEDIA_PORTAL_URL is unset, and the fixed base that CheckUpdate
    /// resolves installer links against even when the variable is set.
    /// </summary>
    private const string ProductionUrl = "https://media-portal.example";
    /// <summary>
    /// Redirects are not followed, so a 3xx status reaches Api as a non-success response. The
    /// 90-second client timeout is the outer bound; Api adds a 30-second limit per call and the
    /// account request upload uses its own 90-second token.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(90)
    };
    /// <summary>
    /// Vertical, non-wrapping flow used by every form-style screen. Fit sizes and centers its
    /// children, and LibraryScreen hides it in favour of libraryWorkspace.
    /// </summary>
    private readonly FlowLayoutPanel body = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(20)
    };
    /// <summary>
    /// Single status line shared by all screens. Its TextChanged handler shows or hides
    /// statusPanel, so setting an empty string hides the panel.
    /// </summary>
    private readonly Label status = new() { AutoSize = false, Height = 60, ForeColor = Color.Gold };
    private readonly ActivitySpinner activity = new();
    /// <summary>
    /// Holds status and the spinner. It is moved between body and libraryWorkspace rather than
    /// recreated, which is why Screen detaches it before disposing the workspace.
    /// </summary>
    private readonly Panel statusPanel = new() { Height = 56 };
    /// <summary>
    /// Loaded from preferences.json and bound to the login checkbox. It decides whether SaveToken
    /// writes the real token and login or blank values.
    /// </summary>
    private bool remember;
    /// <summary>
    /// Raises Fit's column cap for body children from 640 to 1040 pixels.
    /// </summary>
    private bool libraryView;
    /// <summary>
    /// The view references below are set by LibraryScreen and BuildPlayer and reset to null by
    /// Screen. A null playerHost means the current screen has no player, which ChooseLocal uses to
    /// decide whether to build one.
    /// </summary>
    private Panel? playerHost;
    private ImmersiveHeader? audioArtwork;
    private TableLayoutPanel? libraryWorkspace;
    private TableLayoutPanel? libraryColumns;
    private TableLayoutPanel? libraryActions;
    private Label? nowPlaying;
    private Label? playbackTime;
    private TrackBar? progressSlider;
    /// <summary>
    /// True between mouse down and mouse up on the progress slider, so UpdatePlayback does not move
    /// the thumb while the user drags it.
    /// </summary>
    private bool seeking;
    /// <summary>
    /// Runs for the form's whole lifetime; UpdatePlayback returns at once while no playback time
    /// label exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer playbackTimer = new() { Interval = 500 };
    /// <summary>
    /// Maps a key to each TextBox of the current screen. Value reads from it and Screen clears it,
    /// so a key is valid only on the screen that registered it, and RequestScreen submits every
    /// entry present.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = [];
    /// <summary>
    /// Polls the library every 10 seconds; LibraryScreen starts it and Screen stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 10_000 };
    private LibVLC? vlc;
    private MediaPlayer? player;
    private VideoView? video;
    private readonly string appData;
    private readonly string baseUrl;
    private readonly JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Bearer token. Empty means signed out, and Api adds an Authorization header only when it is
    /// non-empty.
    /// </summary>
    private string token = "";
    private string login = "";
    /// <summary>
    /// Path of the library item being played. RefreshLibrary stops playback when this path
    /// disappears from the catalogue; local playback sets it to null so that check never applies.
    /// </summary>
    private string? activeFile;
    /// <summary>
    /// Path of the photo file the user picked. The send handler requires it, while the upload uses
    /// the cropped bytes in selectedPhoto when they exist.
    /// </summary>
    private string? identityPhoto;
    private byte[]? selectedPhoto;
    private PictureBox? requestPhotoPreview;
    private List<MediaItem> catalogue = [];
    private ListBox? list;
    private PictureBox? preview;
    /// <summary>
    /// playing, mediaInput and remote form one chain for library playback: the stream feeds the
    /// media input, which feeds the Media. Stop releases them in that order.
    /// </summary>
    private Media? playing;
    private StreamMediaInput? mediaInput;
    private RemoteRangeStream? remote;
    /// <summary>
    /// Set by Guard and during start-up so a second action is rejected while one is running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Kept apart from busy so that timer refreshes, guarded refreshes and the refresh after
    /// sign-in never overlap each other.
    /// </summary>
    private bool refreshingLibrary;
    /// <summary>
    /// Docked outside body so its sign-in shortcut stays visible while the request form scrolls;
    /// only RequestScreen shows it.
    /// </summary>
    private readonly Panel requestFooter = new()
    {
        Dock = DockStyle.Bottom,
        Height = 64,
        Padding = new Padding(20, 8, 20, 8),
        Visible = false
    };
    /// <summary>
    /// Token source of the request upload in progress, which the cancel button triggers; null when
    /// nothing is being sent.
    /// </summary>
    private CancellationTokenSource? requestCancellation;
    /// <summary>
    /// Incremented by every Screen call. Async code captures it and ignores its own results when it
    /// has changed, meaning the user left that view meanwhile.
    /// </summary>
    private int generation;

    /// <summary>
    /// Sets up the window, resolves the data folder, loads the remembered identifier and wires
    /// timers and lifecycle events. LibVLC and network work waits for Shown, so the window appears
    /// first.
    /// </summary>
    public MainForm()
    {
        Text = "PelviVia Lite · Native · 42.9.7";
        MinimumSize = new Size(420, 650);
        Size = new Size(1100, 850);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 22, 50);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        Controls.Add(body);
        Controls.Add(requestFooter);
        // The data folder is chosen in order: a per-user folder under a fixed drive path when that
        // drive folder exists, otherwise a folder under LocalApplicationData.
        appData = Directory.Exists(@"F:\06_TRAVAUX_CODEX")
            ? $@"F:\06_TRAVAUX_CODEX\PelviVia-Lite-Donnees\{Environment.UserName}"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JaltaRa", "RalraVik");
        // A --recette argument or a marker file beside the executable overrides both choices with
        // a folder next to the executable.
        if (Environment.GetCommandLineArgs().Contains("--recette") ||
            File.Exists(Path.Combine(AppContext.BaseDirectory, "recette.marker")))
        {
            appData = Path.Combine(AppContext.BaseDirectory, "recette-data");
        }
        // Created up front because preferences and the session file are written directly into it
        // without further checks.
        Directory.CreateDirectory(appData);
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(38, 8, 0, 0);
        activity.Location = new Point(0, 8);
        statusPanel.Controls.Add(status);
        statusPanel.Controls.Add(activity);
        // The spinner sits inside the label's 38-pixel left padding, and BringToFront keeps it
        // above the docked label.
        activity.BringToFront();
        // Visibility follows the text. Fit recomputes the height only while the panel is in the
        // flowing body; in the library grid its height comes from the row style.
        status.TextChanged += (_, _) =>
        {
            statusPanel.Visible = status.Text.Length > 0;
            if (statusPanel.Parent == body) Fit();
        };
        try
        {
            // Reading preferences before any screen exists lets LoginScreen prefill the
            // identifier. The login is kept only when Remember was true; a missing or unreadable
            // file leaves both defaults.
            var preferences = JsonSerializer.Deserialize<RememberedLogin>(
                    File.ReadAllText(Path.Combine(appData, "preferences.json")));
            remember = preferences?.Remember == true;
            login = remember ? preferences?.Identifier ?? "" : "";
        }
        catch
        {
            // Préférences absentes ou endommagées : les valeurs par défaut sont conservées.
        }

        playbackTimer.Tick += (_, _) => UpdatePlayback();
        playbackTimer.Start();
        // The environment variable overrides the base address for every API call, media stream and
        // privacy link.
        baseUrl = Environment.GetEnvironmentVariable("MEDIA_PORTAL_URL") ?? ProductionUrl;
        Resize += (_, _) => Fit();

        // The tick does nothing when no library list exists or an action holds the lock, and
        // RefreshLibrary itself refuses to overlap.
        refreshTimer.Tick += async (_, _) =>
        {
            if (list != null && !busy) await RefreshLibrary();
        };
        // Shows the login screen at once, then blocks input while LibVLC initialises on a worker
        // thread, because Core.Initialize loads the native libraries. The MediaPlayer and
        // VideoView are created once here and reused by every later screen. When a saved token
        // exists, the auth endpoint is queried, and SetUser moves on to the password screen or the
        // library.
        Shown += async (_, _) =>
        {
            LoginScreen();
            busy = true;
            SetInputsEnabled(body, false);
            status.Text = "Préparation du lecteur multimédia…";
            activity.SetActive(true);
            try
            {
                vlc = await Task.Run(() =>
                {
                    Core.Initialize();
                    return new LibVLC("--no-video-title-show", "--ignore-config");
                });
                player = new MediaPlayer(vlc);
                video = new VideoView { MediaPlayer = player, Height = 300, BackColor = Color.Black };
                token = LoadToken();
                if (token.Length > 0)
                {
                    // Guard does nothing while busy, so the start hands over to it.
                    busy = false;
                    await Guard(async () => SetUser((await Api("/api/pelvivia-lite/auth")).GetProperty("user")));
                }
            }
            catch
            {
                // Only start-up failures of the engine reach this catch, because Guard handles
                // errors of the automatic sign-in itself.
                status.Text = "Le moteur multimédia n’a pas pu démarrer. Vérifiez l’installation complète de PelviVia Lite.";
                Fit();
            }
            finally
            {
                // Releases the start-up lock and re-enables inputs. The preparation message is
                // removed only if nothing replaced it, so an error or a session message stays
                // visible.
                busy = false;
                SetInputsEnabled(body, true);
                activity.SetActive(false);
                if (status.Text == "Préparation du lecteur multimédia…") status.Text = "";
            }
        };
        // Runs alongside the start-up handler; CheckUpdate swallows all of its own errors.
        Shown += async (_, _) => await CheckUpdate();
        // Timers stop before Stop and disposal so no tick touches a disposed player, and the
        // player is disposed before the LibVLC instance it was created from.
        FormClosed += (_, _) =>
        {
            refreshTimer.Stop();
            playbackTimer.Stop();
            playbackTimer.Dispose();
            Stop();
            player?.Dispose();
            vlc?.Dispose();
            http.Dispose();
        };
    }

    /// <summary>
    /// Conditional("DEBUG") removes the call sites outside DEBUG builds. The method appends a UTC
    /// ISO 8601 timestamp and the stage name to a log beside the executable and ignores any write
    /// failure.
    /// </summary>
    [Conditional("DEBUG")]
    private static void DebugTrace(string stage)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "recette-etapes.log"),
                DateTimeOffset.UtcNow.ToString("O") + " " + stage + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Recomputes the responsive layout after any resize or content change. In the library it
    /// switches between two columns (a 290-pixel list beside the player) and a stacked layout below
    /// 760 pixels, where the list takes 40 % and the player 60 %, and the action buttons go from a
    /// column of three to a row of three. It then centers every body child in a column capped at
    /// 640 pixels (1040 in library view), grows labels to their wrapped text height, and keeps the
    /// player near 16:9 between 180 and 420 pixels.
    /// </summary>
    private void Fit()
    {
        if (libraryColumns != null && !libraryColumns.IsDisposed)
        {
            // Example: a 700-pixel client gives stacked = true, so there is one column, rows of 40
            // % and 60 %, and the player moves to cell (0,1).
            bool stacked = ClientSize.Width < 760;
            libraryColumns.ColumnStyles.Clear();
            libraryColumns.RowStyles.Clear();
            libraryColumns.ColumnCount = stacked ? 1 : 2;
            libraryColumns.RowCount = stacked ? 2 : 1;
            libraryColumns.ColumnStyles.Add(new ColumnStyle(stacked
                ? SizeType.Percent
                : SizeType.Absolute, stacked ? 100 : 290));
            if (!stacked) libraryColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            libraryColumns.RowStyles.Add(new RowStyle(SizeType.Percent, stacked ? 40 : 100));
            if (stacked) libraryColumns.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            // The player is repositioned only when both the list panel and the player are present;
            // the player is the second control added.
            if (libraryColumns.Controls.Count == 2)
            {
                libraryColumns.SetCellPosition(libraryColumns.Controls[1],
                    new TableLayoutPanelCellPosition(stacked ? 0 : 1, stacked ? 1 : 0));
            }
            if (libraryActions != null)
            {
                libraryActions.ColumnStyles.Clear();
                libraryActions.RowStyles.Clear();
                libraryActions.ColumnCount = stacked ? 3 : 1;
                libraryActions.RowCount = stacked ? 1 : 3;
                libraryActions.Height = stacked ? 52 : 136;
                for (int i = 0; i < (stacked ? 3 : 1); i++)
                    libraryActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, stacked ? 33.333f : 100));
                for (int i = 0; i < (stacked ? 1 : 3); i++)
                    libraryActions.RowStyles.Add(new RowStyle(SizeType.Percent, stacked ? 100 : 33.333f));
                // Buttons keep their add order. When stacked, button i goes to column i of row 0;
                // otherwise it goes to row i of column 0.
                for (int i = 0; i < libraryActions.Controls.Count; i++)
                    libraryActions.SetCellPosition(libraryActions.Controls[i],
                        new TableLayoutPanelCellPosition(stacked ? i : 0, stacked ? 0 : i));
            }
        }
        foreach (Control child in body.Controls)
        {
            // Example: a 900-pixel body on a form screen gives width = max(300, min(640, 844)) =
            // 640 and a left margin of (900 − 640 − 40) / 2 = 110. Below 356 pixels the width
            // stays at 300, and below 340 the margin clamps to 0.
            int width = Math.Max(300, Math.Min(libraryView ? 1040 : 640, body.ClientSize.Width - 56));
            child.Width = width;
            child.Margin = new Padding(Math.Max(0, (body.ClientSize.Width - width - 40) / 2), child.Margin.Top, 0, child.Margin.Bottom);
            if (child is Label label)
            {
                // Titles above 20 points keep at least 46 pixels and other labels at least 24,
                // with 8 pixels added to the measured wrapped height.
                int minimum = label.Font.Size > 20 ? 46 : 24;
                Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width, int.MaxValue),
                    TextFormatFlags.WordBreak);
                label.Height = Math.Max(minimum, measured.Height + 8);
            }
        }
        if (statusPanel.Parent == body)
        {
            // Text is measured at the panel width minus 42, the spinner's lane, never below 180
            // pixels, and the panel never drops below 44 pixels.
            int width = Math.Max(180, statusPanel.Width - 42);
            Size measured = TextRenderer.MeasureText(status.Text, status.Font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak);
            statusPanel.Height = Math.Max(44, measured.Height + 20);
        }
        if (playerHost != null && !playerHost.IsDisposed)
            playerHost.Height = Math.Max(180, Math.Min(420, playerHost.Width * 9 / 16));
    }

    /// <summary>
    /// Resets the window to an empty form-style screen with a header, a title and the status panel.
    /// It first takes apart the library workspace, then releases the request preview image and
    /// bumps generation so pending async results are ignored. It also stops polling and playback
    /// and clears every per-screen reference. Screen builders call it first and then append their
    /// own controls after the status panel.
    /// </summary>
    private void Screen(string title)
    {
        if (libraryWorkspace != null)
        {
            // The VideoView and the status panel are lifted out before the workspace is disposed,
            // because both were created once and must outlive it.
            video?.Parent?.Controls.Remove(video);
            statusPanel.Parent?.Controls.Remove(statusPanel);
            Controls.Remove(libraryWorkspace);
            libraryWorkspace.Dispose();
            libraryWorkspace = null;
            libraryColumns = null;
            libraryActions = null;
        }
        body.Visible = true;
        // In the flow layout the panel must not be docked, and its height is reset because the
        // library grid stretched it.
        statusPanel.Dock = DockStyle.None;
        statusPanel.Height = 56;
        if (requestPhotoPreview != null)
        {
            // The image is detached before it is disposed, so the PictureBox never paints a
            // disposed bitmap.
            var oldPreview = requestPhotoPreview.Image;
            requestPhotoPreview.Image = null;
            oldPreview?.Dispose();
        }
        requestPhotoPreview = null;
        generation++;
        requestFooter.Visible = false;
        refreshTimer.Stop();
        list = null;
        fields.Clear();
        // Playback stops on every screen change, since its controls are about to be discarded.
        Stop();
        activeFile = null;
        preview = null;
        playerHost = null;
        audioArtwork = null;
        nowPlaying = null;
        playbackTime = null;
        progressSlider = null;
        libraryView = false;
        // Headers are disposed explicitly because Controls.Clear only detaches controls.
        foreach (var old in body.Controls.OfType<ImmersiveHeader>().ToArray()) old.Dispose();
        body.Controls.Clear();
        body.Controls.Add(new ImmersiveHeader { Height = 160 });
        Label(title, 23);
        body.Controls.Add(statusPanel);
        status.Text = "";
        Fit();
    }

    /// <summary>
    /// Appends a label that is not autosized. Its initial 56- or 48-pixel height is replaced at
    /// once by Fit with the measured wrapped height.
    /// </summary>
    private Label Label(string text, int size = 11)
    {
        var label = new Label { Text = text, Height = size > 20 ? 56 : 48, AutoSize = false, Font = new Font("Segoe UI", size), ForeColor = ForeColor };
        body.Controls.Add(label);
        Fit();
        return label;
    }

    /// <summary>
    /// Adds a caption label and a 38-pixel holder containing the docked text box, and registers the
    /// box under key so Value can read it; a repeated key replaces the earlier entry. Password
    /// inputs get a toggle that flips masking and keeps the button text and accessible name in
    /// step.
    /// </summary>
    private TextBox Input(string key, string title, bool password = false)
    {
        Label(title);
        var input = new TextBox { UseSystemPasswordChar = password, AccessibleName = title, Font = new Font("Segoe UI", 12), BorderStyle = BorderStyle.FixedSingle };
        fields[key] = input;
        var holder = new Panel { Height = 38, Margin = new Padding(0, 0, 0, 10) };
        input.Dock = DockStyle.Fill;
        holder.Controls.Add(input);
        if (password)
        {
            var eye = new Button { Text = "Afficher", AccessibleName = "Afficher le mot de passe", Dock = DockStyle.Right, Width = 82, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 42, 70), ForeColor = Color.White };
            eye.Click += (_, _) =>
            {
                input.UseSystemPasswordChar = !input.UseSystemPasswordChar;
                eye.Text = input.UseSystemPasswordChar ? "Afficher" : "Masquer";
                eye.AccessibleName = eye.Text + " le mot de passe";
            };
            holder.Controls.Add(eye);
            eye.BringToFront();
        }
        body.Controls.Add(holder);
        Fit();
        return input;
    }

    /// <summary>
    /// Appends a full-width button whose click awaits the action and shows any exception that
    /// escapes as translated status text. Errors raised inside Guard are already handled there and
    /// never reach this catch.
    /// </summary>
    private Button Button(string title, Func<Task> action)
    {
        var button = new Button { Text = title, Height = 42, BackColor = Color.FromArgb(255, 211, 83), ForeColor = Color.FromArgb(7, 22, 50), FlatStyle = FlatStyle.Flat, AccessibleName = title, Margin = new Padding(0, 4, 0, 6) };
        button.Click += async (_, _) =>
        {
            try { await action(); } catch (Exception error) { status.Text = NativeRequest.FrenchError(error); Fit(); }
        };
        body.Controls.Add(button);
        Fit();
        return button;
    }
    /// <summary>
    /// Throws KeyNotFoundException when the key was not registered on the current screen.
    /// </summary>
    private string Value(string key) => fields[key].Text;

    /// <summary>
    /// Runs one user action at a time. While busy it returns at once; otherwise it disables the
    /// inputs of the current view, shows the spinner and a progress message, and awaits the action.
    /// A 401 while a token is held signs the user out; any other error becomes translated status
    /// text. Inputs are re-enabled on both the captured view and body, because the action may have
    /// switched screens.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        activity.SetActive(true);
        int current = generation;
        status.Text = "Opération en cours…";
        // The action may replace this view, for example when sign-in opens the library, so the
        // finally block checks IsDisposed before re-enabling it.
        Control guardedView = libraryWorkspace ?? (Control)body;
        SetInputsEnabled(guardedView, false);
        try
        {
            await action();
            // The message is cleared only when it is still one of the two placeholders and the
            // screen has not changed, so any specific message set by the action stays.
            if (current == generation && status.Text is "Opération en cours…" or "Chargement du média…")
                status.Text = "";
        }
        catch (Exception error)
        {
            // With no token held, as on the sign-in screen, a 401 is shown as the server's message
            // instead of reopening the login screen.
            if (error is ApiException auth && auth.StatusCode == 401 && token.Length > 0)
            {
                token = "";
                SaveToken();
                LoginScreen();
                status.Text = "Votre session a expiré. Reconnectez-vous avec votre mot de passe actuel.";
            }
            else status.Text = NativeRequest.FrenchError(error);
            Fit();
            // Scrolls the error into view on long form screens; in the library the panel sits in a
            // fixed grid row.
            if (statusPanel.Parent == body) body.ScrollControlIntoView(statusPanel);
        }
        finally
        {
            busy = false;
            activity.SetActive(false);
            if (!guardedView.IsDisposed) SetInputsEnabled(guardedView, true);
            SetInputsEnabled(body, true);
        }
    }

    /// <summary>
    /// Toggles only input controls and recurses into every other control, so nested inputs are
    /// reached at any depth while labels and panels keep their state. A ListBox is a ListControl,
    /// so the library list is locked too.
    /// </summary>
    private static void SetInputsEnabled(Control parent, bool enabled)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is ButtonBase or TextBoxBase or ListControl or TrackBar) child.Enabled = enabled;
            else SetInputsEnabled(child, enabled);
        }
    }

    /// <summary>
    /// Sends a GET when payload is null and otherwise a POST with the payload serialised as JSON,
    /// adding the bearer token when one is held. Every response body, successful or not, is parsed
    /// as JSON. A non-success status throws ApiException with the numeric status and the server's
    /// "error" string, or a generic message when there is none. The root is cloned because the
    /// parsed document is disposed on return.
    /// </summary>
    private async Task<JsonElement> Api(string path, object? payload = null)
    {
        using HttpRequestMessage request = new(payload == null ? HttpMethod.Get : HttpMethod.Post, baseUrl + path);
        if (token.Length > 0) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (payload != null) request.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
        // Limits each call to 30 seconds, shorter than the client's 90-second timeout.
        using var apiTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await http.SendAsync(request, apiTimeout.Token);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, document.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? "Le service est momentanément indisponible." : "Le service est momentanément indisponible.");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Routes a signed-in user. mustChangePassword forces the password screen; otherwise the
    /// library opens and a refresh starts without being awaited.
    /// </summary>
    private void SetUser(JsonElement user)
    {
        login = user.GetProperty("login").GetString()!;
        if (user.GetProperty("mustChangePassword").GetBoolean())
        {
            PasswordScreen();
            return;
        }
        LibraryScreen();
        // The task can be discarded because RefreshLibrary catches all of its own exceptions.
        _ = RefreshLibrary();
    }

    private void LoginScreen()
    {
        Screen("Bienvenue dans votre espace média");
        Label("Connectez-vous avec votre identifiant et votre mot de passe actuel. Le mot de passe reçu par courriel ne sert qu’à la première connexion.");
        // The identifier is prefilled only while remembering is on.
        Input("identifier", "Identifiant ou adresse électronique").Text = remember ? login : "";
        Input("password", "Mot de passe", true);
        var keep = new CheckBox
        {
            Text = "Mémoriser mon identifiant et rester connecté sur cet appareil",
            Checked = remember,
            Height = 42,
            ForeColor = Color.White,
            AccessibleName = "Mémoriser mon identifiant et ma session"
        };
        // Ticking the box only changes the flag in memory; SaveToken writes it after the next
        // successful sign-in, password change or sign-out.
        keep.CheckedChanged += (_, _) => { remember = keep.Checked; };
        body.Controls.Add(keep);
        Button("Se connecter", () => Guard(async () =>
        {
            status.Text = "Connexion à votre compte…";
            // The identifier is trimmed and the password sent as typed. The response carries the
            // token and the user object; the token is saved, or blanked when remember is off,
            // before SetUser switches screens.
            var document = await Api("/api/pelvivia-lite/auth", new
            {
                action = "login",
                client = "native",
                login = Value("identifier").Trim(),
                password = Value("password")
            });
            token = document.GetProperty("token").GetString()!;
            login = document.GetProperty("user").GetProperty("login").GetString()!;
            SaveToken();
            SetUser(document.GetProperty("user"));
        }));
        // The navigation buttons bypass Guard because they only rebuild screens.
        Button("Mot de passe oublié ?", () => { RecoveryScreen(); return Task.CompletedTask; });
        Button("Demander un compte", () => { RequestScreen(); return Task.CompletedTask; });
        Button("Ouvrir un fichier local ou une liste M3U", ChooseLocal);
    }

    private void RecoveryScreen()
    {
        // Reads what was typed in the sign-in identifier field before Screen clears fields. When
        // coming from any other screen it falls back to the last known login.
        string prefilledIdentifier = fields.TryGetValue("identifier", out var loginField)
            ? loginField.Text
            : login;
        Screen("Retrouver mon accès");
        Label("Saisissez l’adresse électronique de votre compte ou votre identifiant. Un code de 8 caractères valable quinze minutes sera envoyé uniquement à l’adresse enregistrée sur votre compte.");
        Input("recoveryIdentifier", "Identifiant ou adresse électronique").Text = prefilledIdentifier;
        // An empty identifier is rejected before any request. The server's reply replaces the
        // progress text, and Guard leaves that custom message visible.
        Button("Recevoir mon code par courriel", () => Guard(async () =>
        {
            string identifier = Value("recoveryIdentifier").Trim();
            if (identifier.Length == 0) throw new InvalidOperationException("Saisissez votre identifiant ou votre adresse électronique.");
            status.Text = "Envoi de votre demande de récupération…";
            var document = await Api("/api/pelvivia-lite/recovery", new { action = "request", login = identifier });
            status.Text = document.GetProperty("message").GetString()!;
        }));
        Button("J’ai reçu mon code", () => { ResetForgottenPasswordScreen(); return Task.CompletedTask; });
        Label("Adresse électronique inaccessible ou code non reçu ? Contactez contact@support-media.example. Ne transmettez jamais votre mot de passe ni votre code à l’assistance.");
        Button("Contacter l’assistance", () =>
        {
            // Hands a mailto link with a URL-encoded subject to the shell, which opens the default
            // mail client.
            Process.Start(new ProcessStartInfo("mailto:contact@support-media.example?subject=Assistance%20acc%C3%A8s%20PelviVia%20Lite") { UseShellExecute = true });
            return Task.CompletedTask;
        });
        Button("Retour à la connexion", () => { LoginScreen(); return Task.CompletedTask; });
    }

    private void ResetForgottenPasswordScreen()
    {
        Screen("Choisir un nouveau mot de passe");
        Label("Saisissez le code de 8 caractères reçu par courriel. Il est à usage unique et expire après quinze minutes. Votre identifiant et vos médias attribués sont conservés.");
        // The code box accepts at most 8 characters and upper-cases them as they are typed.
        var code = Input("recoveryCode", "Code de récupération (8 caractères)");
        code.MaxLength = 8;
        code.CharacterCasing = CharacterCasing.Upper;
        Input("recoveryPassword", "Nouveau mot de passe (12 à 128 caractères)", true);
        Input("recoveryConfirmation", "Confirmer le nouveau mot de passe", true);
        Button("Enregistrer mon nouveau mot de passe", () => Guard(async () =>
        {
            string password = Value("recoveryPassword");
            // The password rules (12 to 128 characters, matching confirmation) are checked before
            // the code, so a bad password is reported first.
            if (password.Length < 12 || password.Length > 128 || password != Value("recoveryConfirmation"))
                throw new InvalidOperationException("Les mots de passe doivent correspondre et contenir de 12 à 128 caractères.");
            string recoveryCode = Value("recoveryCode").Trim();
            if (recoveryCode.Length != 8) throw new InvalidOperationException("Saisissez les 8 caractères du code reçu par courriel.");
            status.Text = "Enregistrement de votre nouveau mot de passe…";
            await Api("/api/pelvivia-lite/recovery", new { action = "reset", code = recoveryCode, password });
            // After a successful reset the stored session is cleared, so the user must sign in
            // again with the new password.
            token = "";
            SaveToken();
            LoginScreen();
            status.Text = "Votre mot de passe a été modifié. Connectez-vous avec votre nouveau mot de passe.";
        }));
        Button("Demander un nouveau code", () => { RecoveryScreen(); return Task.CompletedTask; });
        Button("Retour à la connexion", () => { LoginScreen(); return Task.CompletedTask; });
    }

    /// <summary>
    /// Shown when the server flags mustChangePassword. Only the 12-character minimum and the match
    /// are checked locally. The server returns a fresh token that replaces the current one, and the
    /// returned user goes through SetUser again.
    /// </summary>
    private void PasswordScreen()
    {
        Screen("Sécuriser mon compte");
        Label("Choisissez un nouveau mot de passe de 12 caractères minimum.");
        Input("current", "Mot de passe initial", true);
        Input("new", "Nouveau mot de passe", true);
        Input("confirmation", "Confirmer le nouveau mot de passe", true);
        Button("Enregistrer mon nouveau mot de passe", () => Guard(async () =>
        {
            if (Value("new").Length < 12 || Value("new") != Value("confirmation"))
                throw new InvalidOperationException("Les mots de passe doivent correspondre et contenir au moins 12 caractères.");
            var document = await Api("/api/pelvivia-lite/auth", new { action = "password", client = "native", currentPassword = Value("current"), newPassword = Value("new") });
            token = document.GetProperty("token").GetString()!;
            SaveToken();
            SetUser(document.GetProperty("user"));
        }));
        Button("Se déconnecter", Logout);
    }

    /// <summary>
    /// Builds the account-request form: text fields registered in fields, country and relationship
    /// lists, a cropped photo, and send and cancel buttons. Sending validates every field, uploads
    /// with progress under a 90-second limit, and replaces the form with the server's confirmation.
    /// A footer outside the scrolling body leads back to sign-in, refused while busy.
    /// </summary>
    private void RequestScreen()
    {
        Screen("Demander mon accès");
        Input("firstName", "Prénom");
        Input("lastName", "Nom");
        Input("email", "Adresse électronique");
        Label("Pays / indicatif (facultatif)");
        var country = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Pays et indicatif téléphonique", Height = 40, MaxDropDownItems = 12 };
        // The first entry has an empty prefix and stands for free entry.
        country.Items.Add(new CountryDialing("Autre pays / saisie libre", ""));
        country.Items.AddRange(CountryDialing.All.Cast<object>().ToArray());
        country.SelectedIndex = 0;
        body.Controls.Add(country);
        TextBox phone = Input("phone", "Téléphone international (saisie libre)");
        Label phoneHelp = Label("Choisissez votre pays ou saisissez directement +, votre indicatif et votre numéro.");
        string previousPrefix = "";
        // ApplyPrefix receives the current phone text, the previous choice's prefix and the new
        // one; previousPrefix is captured by this handler and tracks the last applied prefix
        // across selections.
        country.SelectedIndexChanged += (_, _) =>
        {
            var selected = (CountryDialing)country.SelectedItem!;
            phone.Text = CountryDialing.ApplyPrefix(phone.Text, previousPrefix, selected.Prefix);
            previousPrefix = selected.Prefix;
            phoneHelp.Text = selected.Prefix.Length == 0
                ? "Tous les indicatifs restent acceptés en saisie libre."
                : $"Indicatif de {selected.Country} : {selected.Prefix}. Le numéro reste modifiable.";
            Fit();
        };
        Label("Votre lien avec JaltaRa");
        var relation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 40 };
        // The relationship's index, not its text, is passed to validation and submission, so the
        // item order matters.
        relation.Items.AddRange(["Prestataire", "Employé", "Non employé", "Autre"]);
        relation.SelectedIndex = 0;
        body.Controls.Add(relation);
        Input("relationshipDetail", "Précision (si nécessaire)");
        // Cleared on each visit so a photo from an earlier form is never reused.
        identityPhoto = null;
        selectedPhoto = null;
        Label photoLabel = Label("Photo obligatoire · JPEG ou PNG · 5 Mo maximum");
        var portraitPreview = new PictureBox
        {
            Height = 180,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(8, 22, 48),
            AccessibleName = "Aperçu de la photo recadrée",
            Visible = false
        };
        requestPhotoPreview = portraitPreview;
        body.Controls.Add(portraitPreview);
        // Photo selection runs through Guard, so the dialogs cannot be opened twice. Cancelling
        // either dialog leaves the previous photo in place. The cropped bytes are decoded and
        // copied into a new Bitmap, so the stream and the decoded image can be disposed while the
        // preview keeps its own copy.
        Button("Choisir et recadrer ma photo", () => Guard(() =>
        {
            using var dialog = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
            using var crop = new PhotoCropDialog(dialog.FileName);
            if (crop.ShowDialog(this) != DialogResult.OK || crop.PhotoBytes == null) return Task.CompletedTask;
            selectedPhoto = crop.PhotoBytes;
            identityPhoto = dialog.FileName;
            using var stream = new MemoryStream(selectedPhoto);
            using var image = Image.FromStream(stream);
            var old = portraitPreview.Image;
            portraitPreview.Image = null;
            old?.Dispose();
            portraitPreview.Image = new Bitmap(image);
            portraitPreview.Visible = true;
            photoLabel.Text = "Photo recadrée prête à être envoyée. Le fichier original est conservé.";
            Fit();
            body.ScrollControlIntoView(portraitPreview);
            return Task.CompletedTask;
        }));
        Label("Les informations servent à gérer votre compte Lite. Votre photo reste privée. Pour vos droits : contact@support-media.example.");
        Label("En cas de bannissement, un identifiant dérivé de votre adresse est conservé pendant 12 mois pour empêcher une réinscription. Il est supprimé si le bannissement est levé.");
        Button("Confidentialité et droits", () =>
        {
            Process.Start(new ProcessStartInfo(baseUrl + "/pelvivia-lite-confidentialite.txt") { UseShellExecute = true });
            return Task.CompletedTask;
        });
        // Declared before the send handler that captures it and assigned further down, before any
        // click can happen.
        Button? cancelButton = null;
        // The button's own action does nothing; the handler below does the work and disables the
        // button while sending.
        Button sendButton = Button("Envoyer la demande", () => Task.CompletedTask);
        sendButton.Click += async (_, _) =>
        {
            // An early return leaves the button state unchanged when another action holds the
            // lock.
            if (busy) return;
            sendButton.Enabled = false;
            await Guard(async () =>
            {
                // Guard has just disabled every button; the send stays cancellable.
                cancelButton!.Enabled = true;
                if (identityPhoto == null) throw new InvalidOperationException("Sélectionnez votre photo.");
                // Every registered field is sent, trimmed and keyed by its Input key.
                var answers = fields.ToDictionary(f => f.Key, f => f.Value.Text.Trim());
                NativeRequest.Validate(answers, relation.SelectedIndex);
                status.Text = "Préparation de votre photo…";
                Fit();
                body.ScrollControlIntoView(statusPanel);
                // The cropped bytes are used when present; otherwise the picked file is prepared
                // from disk on a worker thread.
                byte[] photo = selectedPhoto ?? await Task.Run(() => NativeRequest.PreparePhoto(identityPhoto));
                // Cancelling this source, whether by the 90-second timer or the cancel button,
                // aborts Submit, and Guard reports the resulting exception.
                using var sendTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                requestCancellation = sendTimeout;
                // Progress<T> posts its callback to the UI thread it was created on, so status can
                // be updated from it. Example: 40 shows "Envoi de votre demande : 40 %", and 100
                // switches to the server-check message.
                var progress = new Progress<int>(percent =>
                {
                    status.Text = percent < 100
                        ? $"Envoi de votre demande : {percent} %"
                        : "Envoi terminé. Vérification de la demande par le serveur…";
                });
                var response = await NativeRequest.Submit(http, baseUrl, answers, relation.SelectedIndex, photo, progress, sendTimeout.Token);
                // Cleared as soon as the upload ends, so the cancel button no longer targets it.
                requestCancellation = null;
                // Screen bumps generation, so Guard will not clear the status of this confirmation
                // screen.
                Screen("Demande transmise");
                Label(response.GetProperty("message").GetString()!);
                Button("Revenir à la connexion", () =>
                {
                    LoginScreen();
                    return Task.CompletedTask;
                });
            });
            // Reset after Guard whatever the outcome. The button may already be disposed when the
            // confirmation screen replaced the form.
            requestCancellation = null;
            if (!sendButton.IsDisposed) sendButton.Enabled = true;
        };
        // Moves the status panel to the end of the form, below the send button and just above the
        // cancel button added next.
        body.Controls.Remove(statusPanel);
        body.Controls.Add(statusPanel);
        cancelButton = Button("Annuler l’envoi", () =>
        {
            requestCancellation?.Cancel();
            return Task.CompletedTask;
        });
        requestFooter.Controls.Clear();
        var loginButton = new Button
        {
            Text = "Déjà inscrit ? Se connecter",
            Dock = DockStyle.Fill,
            BackColor = Color.Gold,
            ForeColor = Color.Black,
            FlatStyle = FlatStyle.Flat
        };
        // The footer lies outside body, so SetInputsEnabled never disables it; the busy check
        // takes its place.
        loginButton.Click += (_, _) =>
        {
            if (busy)
            {
                status.Text = "Annulez l’envoi avant de revenir à la connexion.";
                return;
            }
            LoginScreen();
        };
        requestFooter.Controls.Add(loginButton);
        requestFooter.Visible = true;
        // WinForms docks from the back of the z-order, so the footer sent to the back claims the
        // bottom edge first and body, docked Fill, takes the rest.
        requestFooter.SendToBack();
        body.BringToFront();
        body.Controls.Add(new Panel { Height = 40 });
        Fit();
    }

    /// <summary>
    /// Replaces the flowing body with a three-row grid: a header, the reused status panel, and a
    /// two-column area holding the list panel and the player. Typing in the search box filters the
    /// list through RenderList, and selecting an item loads its preview. Fit decides the final
    /// column arrangement, and polling starts last.
    /// </summary>
    private void LibraryScreen()
    {
        Screen("Mes médias");
        // body is hidden, not cleared; the next Screen call makes it visible again and disposes
        // this workspace.
        body.Visible = false;
        libraryView = true;
        libraryWorkspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), BackColor = BackColor };
        libraryWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        libraryWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        libraryWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        libraryWorkspace.Controls.Add(new ImmersiveHeader { Dock = DockStyle.Fill, Height = 88 }, 0, 0);
        // Adding statusPanel here moves it out of body.
        libraryWorkspace.Controls.Add(statusPanel, 0, 1);
        statusPanel.Dock = DockStyle.Fill;
        libraryColumns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        libraryWorkspace.Controls.Add(libraryColumns, 0, 2);

        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 16, 0) };
        var title = new Label { Text = "Mes médias\nConnecté · " + login, Dock = DockStyle.Top, Height = 56, ForeColor = Color.White };
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Rechercher un média…", AccessibleName = "Rechercher dans mes médias" };
        fields["search"] = search;
        search.TextChanged += (_, _) => RenderList(search.Text);
        list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "FileName", AccessibleName = "Mes médias attribués", BackColor = Color.FromArgb(17, 35, 62), ForeColor = Color.White, BorderStyle = BorderStyle.None, IntegralHeight = false };
        list.SelectedIndexChanged += async (_, _) => await Preview();
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 136, ColumnCount = 1, RowCount = 3 };
        libraryActions = actions;
        actions.Controls.Add(ActionButton("Actualiser", () => Guard(RefreshLibrary), 250), 0, 0);
        actions.Controls.Add(ActionButton("Ouvrir un fichier local", ChooseLocal, 250), 0, 1);
        actions.Controls.Add(ActionButton("Se déconnecter", Logout, 250), 0, 2);
        // WinForms docks from the last-added control backwards, so the actions take the bottom,
        // the title the top, the search box sits under it, and the list fills the rest.
        left.Controls.Add(list);
        left.Controls.Add(search);
        left.Controls.Add(title);
        left.Controls.Add(actions);

        var libraryPlayer = BuildPlayer();
        libraryColumns.Controls.Add(left, 0, 0);
        libraryColumns.Controls.Add(libraryPlayer, 1, 0);
        Controls.Add(libraryWorkspace);
        libraryWorkspace.BringToFront();
        Fit();
        refreshTimer.Start();
    }

    /// <summary>
    /// Unlike Button, the result is neither added to body nor fitted; the caller places it.
    /// Exceptions that escape the action become status text.
    /// </summary>
    private Button ActionButton(string text, Func<Task> action, int width = 105)
    {
        var button = new Button { Text = text, Width = width, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 42, 70), ForeColor = Color.White, AccessibleName = text };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { status.Text = NativeRequest.FrenchError(error); }
        };
        return button;
    }

    /// <summary>
    /// Assembles the player panel around the single shared VideoView. The host stacks the video, an
    /// audio illustration and an image preview, and z-order decides which one shows. A title label
    /// sits on top, and a three-row control area holds the seek bar, the transport buttons and the
    /// volume. It needs the player and video created at start-up, and sets the player's volume to
    /// 80 to match the slider.
    /// </summary>
    private Panel BuildPlayer()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        playerHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(4, 13, 30) };
        video!.Dock = DockStyle.Fill;
        playerHost.Controls.Add(video);
        audioArtwork = new ImmersiveHeader { Dock = DockStyle.Fill, AccessibleName = "Illustration de l’espace de lecture audio" };
        playerHost.Controls.Add(audioArtwork);
        audioArtwork.BringToFront();
        preview = new PictureBox { Dock = DockStyle.Fill, Visible = false, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(4, 13, 30), AccessibleName = "Aperçu du média" };
        playerHost.Controls.Add(preview);
        nowPlaying = new Label
        {
            Text = "Choisissez un média dans votre bibliothèque",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };
        var controls = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 142,
            ColumnCount = 1,
            RowCount = 3
        };
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        var progress = new Panel { Dock = DockStyle.Fill };
        playbackTime = new Label { Text = "00:00 / —", Dock = DockStyle.Right, Width = 130, TextAlign = ContentAlignment.MiddleRight };
        var progressLabel = new Label { Text = "Progression", Dock = DockStyle.Left, Width = 88, TextAlign = ContentAlignment.MiddleLeft };
        progressSlider = new TrackBar { Dock = DockStyle.Fill, Maximum = 1000, TickStyle = TickStyle.None, AccessibleName = "Position dans le média" };
        progressSlider.MouseDown += (_, _) => seeking = true;
        // The seek is applied once, on release, as a fraction of the length: slider value 250
        // seeks to 0.25, a quarter of the media.
        progressSlider.MouseUp += (_, _) =>
        {
            if (player!.IsSeekable) player.Position = progressSlider.Value / 1000f;
            seeking = false;
        };
        progress.Controls.Add(progressSlider);
        progress.Controls.Add(playbackTime);
        progress.Controls.Add(progressLabel);
        var transport = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        for (int transportColumn = 0; transportColumn < 4; transportColumn++)
            transport.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        transport.Controls.Add(ActionButton("Lire", () => Guard(PlaySelected), 65));
        transport.Controls.Add(ActionButton("Pause / Reprise", () =>
        {
            // SetPause(false) resumes a paused player; Pause is called only while playing.
            if (player!.IsPlaying) player.Pause(); else player.SetPause(false);
            return Task.CompletedTask;
        }, 135));
        transport.Controls.Add(ActionButton("Arrêter", () =>
        {
            Stop();
            return Task.CompletedTask;
        }, 80));
        transport.Controls.Add(ActionButton("Plein écran", FullScreen, 105));
        var volumePanel = new Panel { Dock = DockStyle.Fill };
        var volumeLabel = new Label { Text = "Volume · 80 %", Dock = DockStyle.Left, Width = 130, TextAlign = ContentAlignment.MiddleLeft };
        var volume = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Value = 80, TickStyle = TickStyle.None, AccessibleName = "Volume sonore" };
        volume.ValueChanged += (_, _) =>
        {
            player!.Volume = volume.Value;
            volumeLabel.Text = $"Volume · {volume.Value} %";
        };
        volumePanel.Controls.Add(volume);
        volumePanel.Controls.Add(volumeLabel);
        player!.Volume = 80;
        // Buttons fill their 25 % columns, so the widths passed to ActionButton are overridden by
        // Dock.
        foreach (Control child in transport.Controls)
        {
            child.Dock = DockStyle.Fill;
            child.Font = new Font("Segoe UI", 10);
            child.Margin = new Padding(3, 2, 3, 2);
        }
        controls.Controls.Add(progress, 0, 0);
        controls.Controls.Add(transport, 0, 1);
        controls.Controls.Add(volumePanel, 0, 2);
        // With this add order the bottom controls and the top label dock first and the host fills
        // what remains.
        panel.Controls.Add(playerHost);
        panel.Controls.Add(nowPlaying);
        panel.Controls.Add(controls);
        return panel;
    }

    /// <summary>
    /// Moves the shared VideoView into a borderless, maximised form owned by this window and moves
    /// it back when that form closes. KeyPreview lets Escape close it even while the video has
    /// focus. If the original host was disposed meanwhile, the view stays without a parent until
    /// BuildPlayer adds it again.
    /// </summary>
    private Task FullScreen()
    {
        if (playerHost == null) return Task.CompletedTask;
        var host = playerHost;
        var fullscreen = new Form { WindowState = FormWindowState.Maximized, FormBorderStyle = FormBorderStyle.None, BackColor = Color.Black, KeyPreview = true };
        video!.Parent?.Controls.Remove(video);
        fullscreen.Controls.Add(video);
        fullscreen.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) fullscreen.Close();
        };
        fullscreen.FormClosed += (_, _) =>
        {
            fullscreen.Controls.Remove(video);
            if (!host.IsDisposed)
            {
                host.Controls.Add(video);
                video.BringToFront();
            }
        };
        fullscreen.Show(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the time label and slider twice a second. Negative time or length values are
    /// clamped to 0, and a zero length shows a dash.
    /// </summary>
    private void UpdatePlayback()
    {
        if (player == null || playbackTime == null) return;
        long length = Math.Max(0, player.Length);
        long elapsed = Math.Max(0, player.Time);
        // Example: 90 000 ms shows "01:30", while 3 600 000 ms reaches one hour and switches to
        // "1:00:00".
        string Display(long ms) => TimeSpan.FromMilliseconds(ms).ToString(TimeSpan.FromMilliseconds(ms).TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        playbackTime.Text = Display(elapsed) + " / " + (length > 0 ? Display(length) : "—");
        if (progressSlider != null && !seeking)
        {
            progressSlider.Enabled = player.IsSeekable;
            // Example: 90 000 ms elapsed of 3 600 000 gives 90 000 × 1000 / 3 600 000 = 25 on the
            // 0 to 1000 slider.
            progressSlider.Value = length > 0 ? (int)Math.Clamp(elapsed * 1000 / length, 0, 1000) : 0;
        }
    }

    /// <summary>
    /// Fetches the list of assigned media and re-renders only when its JSON differs from the
    /// current catalogue or the list is empty, so polling does not rebuild the list needlessly. A
    /// result arriving after a screen change is dropped through generation. If the item being
    /// played is no longer listed, playback stops with an expiry notice.
    /// </summary>
    private async Task RefreshLibrary()
    {
        if (refreshingLibrary) return;
        refreshingLibrary = true;
        int current = generation;
        try
        {
            var document = await Api("/api/pelvivia-lite/media");
            if (current != generation) return;
            var next = JsonSerializer.Deserialize<List<MediaItem>>(document.GetProperty("media").GetRawText(), jsonOptions) ?? [];
            // Comparing the serialised forms detects a change in any field, including order.
            bool changed = JsonSerializer.Serialize(next) != JsonSerializer.Serialize(catalogue);
            catalogue = next;
            // An empty list is re-rendered even when nothing changed, so the first load shows the
            // count or the no-media message.
            if (changed || list?.Items.Count == 0) RenderList(fields.TryGetValue("search", out var search) ? search.Text : "");
            // After the list is drawn, so that its count does not replace the message.
            if (activeFile != null && next.All(item => item.FilePath != activeFile))
            {
                Stop();
                activeFile = null;
                if (preview != null) preview.Image = null;
                status.Text = "Ce média a expiré ou son accès a été révoqué.";
            }
        }
        catch (Exception error)
        {
            if (current != generation) return;
            // Unlike Guard there is no token check here: a 401 while polling always returns to
            // sign-in.
            if (error is ApiException auth && auth.StatusCode == 401)
            {
                token = "";
                SaveToken();
                LoginScreen();
                status.Text = "Votre session a expiré. Reconnectez-vous avec votre mot de passe actuel.";
            }
            else status.Text = NativeRequest.FrenchError(error);
        }
        finally
        {
            refreshingLibrary = false;
        }
    }

    /// <summary>
    /// Filters with a case-insensitive substring match on name plus path, so an empty query shows
    /// everything. The selection is restored by FilePath from the catalogue. The status is always
    /// rewritten with the count, which is why RefreshLibrary sets its expiry message after calling
    /// this.
    /// </summary>
    private void RenderList(string query)
    {
        if (list == null) return;
        string? selected = list.SelectedItem is MediaItem item ? item.FilePath : null;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var media in catalogue.Where(item => (item.FileName + " " + item.FilePath).Contains(query, StringComparison.CurrentCultureIgnoreCase))) list.Items.Add(media);
        list.EndUpdate();
        if (selected != null) list.SelectedItem = catalogue.FirstOrDefault(item => item.FilePath == selected);
        status.Text = catalogue.Count == 0 ? "Aucun média ne vous a encore été attribué." : $"{list.Items.Count} média(s)";
    }

    /// <summary>
    /// Builds the media endpoint address with the path escaped; for example "a b/c.mp4" becomes
    /// file=a%20b%2Fc.mp4. The action defaults to stream, and Preview also asks for thumbnail.
    /// </summary>
    private string MediaUrl(string file, string action = "stream") => $"{baseUrl}/api/pelvivia-lite/media?action={action}&file={Uri.EscapeDataString(file)}";

    /// <summary>
    /// Clears the previous preview first, then fetches a thumbnail for videos and the file itself
    /// for images; other types keep an empty box. The new image is applied only if the same item is
    /// still selected once the download ends, so a quick change of selection never shows a stale
    /// picture. Any failure shows a generic preview message.
    /// </summary>
    private async Task Preview()
    {
        if (list?.SelectedItem is not MediaItem item || preview is not PictureBox box) return;
        var previousImage = box.Image;
        box.Image = null;
        previousImage?.Dispose();
        if (item.Type is not ("video" or "image")) return;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, MediaUrl(item.FilePath, item.Type == "video" ? "thumbnail" : "stream"));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // 10 × 1024 × 1024 = 10 485 760 bytes; a larger response leaves the box empty.
            if (bytes.Length > 10 * 1024 * 1024) return;
            using var stream = new MemoryStream(bytes);
            using var image = Image.FromStream(stream);
            if (list?.SelectedItem is MediaItem selected && selected.FilePath == item.FilePath)
            {
                box.Image?.Dispose();
                box.Image = new Bitmap(image);
                box.Visible = true;
                box.BringToFront();
            }
        }
        catch
        {
            status.Text = "Aperçu momentanément indisponible.";
        }
    }

    /// <summary>
    /// Runs under Guard. Video and audio are streamed through RemoteRangeStream wrapped in
    /// StreamMediaInput, and images reuse Preview. Every other type is downloaded under a new file
    /// name in the documents folder and opened with the shell's associated application.
    /// </summary>
    private async Task PlaySelected()
    {
        if (list?.SelectedItem is not MediaItem selected) throw new InvalidOperationException("Sélectionnez un média.");
        // Stop releases the previous chain, and activeFile is set before loading so a refresh can
        // detect that access was revoked.
        Stop();
        activeFile = selected.FilePath;
        if (selected.Type is "video" or "audio")
        {
            status.Text = "Chargement du média…";
            // The stream is built off the UI thread.
            remote = await Task.Run(() => new RemoteRangeStream(http, MediaUrl(selected.FilePath), token));
            mediaInput = new StreamMediaInput(remote);
            playing = new Media(vlc!, mediaInput);
            if (nowPlaying != null) nowPlaying.Text = selected.FileName;
            if (preview != null) preview.Visible = false;
            // The video comes forward, then the audio illustration covers it for audio items.
            video!.BringToFront();
            if (audioArtwork != null)
            {
                audioArtwork.Visible = selected.Type == "audio";
                if (audioArtwork.Visible) audioArtwork.BringToFront();
            }
            // Play returning false becomes an error that Guard shows.
            if (!player!.Play(playing)) throw new InvalidOperationException("Ce média ne peut pas être lu pour le moment. Réessayez.");
        }
        else if (selected.Type == "image")
        {
            await Preview();
        }
        else
        {
            using HttpRequestMessage request = new(HttpMethod.Get, MediaUrl(selected.FilePath));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            string documents = Path.Combine(appData, "documents");
            Directory.CreateDirectory(documents);
            // A GUID name avoids collisions while keeping the original extension, so the shell
            // picks the matching application.
            string file = Path.Combine(documents, Guid.NewGuid() + Path.GetExtension(selected.FileName));
            using var input = await response.Content.ReadAsStreamAsync();
            using (var output = File.Create(file))
            {
                byte[] buffer = new byte[81920];
                long count = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    count += read;
                    // The running total is checked before each write against 50 × 1024 × 1024 = 52
                    // 428 800 bytes.
                    if (count > 50L * 1024 * 1024) throw new IOException("Document de 50 Mo maximum.");
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Plays a file from disk without signing in. On a screen with no player it first builds a
    /// local playback screen around BuildPlayer; in the library the existing player is reused. M3U
    /// lists open a picker, images go to the preview, known media extensions play through LibVLC,
    /// and anything else is opened by the shell. Errors surface through the calling button's
    /// handler, since this does not use Guard.
    /// </summary>
    private Task ChooseLocal()
    {
        using OpenFileDialog dialog = new() { Filter = "Médias et listes|*.mp4;*.mkv;*.ts;*.mov;*.avi;*.mp3;*.wav;*.flac;*.m3u;*.m3u8|Tous les fichiers|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
        Stop();
        activeFile = null;
        if (playerHost is null)
        {
            Screen("Lecture locale");
            var localPlayer = BuildPlayer();
            localPlayer.Dock = DockStyle.None;
            localPlayer.Height = 430;
            body.Controls.Add(localPlayer);
            Button("Revenir à la connexion", () =>
            {
                LoginScreen();
                return Task.CompletedTask;
            });
            Fit();
        }
        if (nowPlaying != null) nowPlaying.Text = Path.GetFileName(dialog.FileName);
        if (preview != null) preview.Visible = false;
        video!.BringToFront();
        if (audioArtwork != null)
        {
            // Audio extensions bring the illustration over the video surface.
            audioArtwork.Visible = new[] { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg" }.Contains(Path.GetExtension(dialog.FileName).ToLowerInvariant());
            if (audioArtwork.Visible) audioArtwork.BringToFront();
        }
        string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // Only .m3u is parsed here; .m3u8 falls through to the direct-playback branch below and
        // goes to LibVLC as a path.
        if (extension == ".m3u")
        {
            var info = new FileInfo(dialog.FileName);
            // 1 Mo here is 1 024 × 1 024 = 1 048 576 bytes.
            if (info.Length > 1024 * 1024) { status.Text = "Liste M3U de 1 Mo maximum."; return Task.CompletedTask; }
            string directory = Path.GetDirectoryName(dialog.FileName)!;
            // Blank lines and "#" directives are skipped, and at most 500 entries are read.
            var entries = File.ReadLines(dialog.FileName).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).Take(500).ToArray();
            if (entries.Length == 0) { status.Text = "Cette liste M3U est vide."; return Task.CompletedTask; }
            using var picker = new Form { Text = "Choisir un média de la liste M3U", Size = new Size(650, 450), StartPosition = FormStartPosition.CenterParent, BackColor = BackColor, ForeColor = ForeColor };
            var channels = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Liste M3U locale" };
            channels.Items.AddRange(entries);
            channels.SelectedIndex = 0;
            var play = new Button { Text = "Lire la sélection", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK };
            picker.Controls.Add(channels);
            picker.Controls.Add(play);
            picker.AcceptButton = play;
            if (picker.ShowDialog(this) != DialogResult.OK || channels.SelectedItem is not string chosen) return Task.CompletedTask;
            Stop();
            if (nowPlaying != null) nowPlaying.Text = Path.GetFileName(chosen);
            // Absolute http or https entries are streamed directly. Anything else is combined with
            // the list's folder, so "clips\a.mp4" in a list under C:\Music resolves to
            // C:\Music\clips\a.mp4, while an already rooted path is kept as is.
            if (Uri.TryCreate(chosen, UriKind.Absolute, out Uri? remoteUri) &&
                (remoteUri.Scheme == Uri.UriSchemeHttps || remoteUri.Scheme == Uri.UriSchemeHttp))
            {
                playing = new Media(vlc!, remoteUri);
            }
            else
            {
                string localEntry = Path.GetFullPath(Path.Combine(directory, chosen));
                if (!File.Exists(localEntry)) { status.Text = "Le fichier local de cette entrée est introuvable."; return Task.CompletedTask; }
                playing = new Media(vlc!, localEntry, FromType.FromPath);
            }
            player!.Play(playing);
        }
        else if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" }.Contains(extension))
        {
            // Copying into a new Bitmap lets the source image, which keeps its file open until
            // disposed, be released at once.
            using var image = Image.FromFile(dialog.FileName);
            if (preview != null)
            {
                var old = preview.Image;
                preview.Image = null;
                old?.Dispose();
                preview.Image = new Bitmap(image);
                preview.Visible = true;
                preview.BringToFront();
            }
        }
        else if (new[] { ".mp4", ".mkv", ".ts", ".mov", ".avi", ".webm", ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".m3u8" }.Contains(extension))
        {
            playing = new Media(vlc!, dialog.FileName, FromType.FromPath);
            player!.Play(playing);
        }
        else Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the remote download before stopping the player, then releases the Media, the stream
    /// input and the stream in that order. Every step tolerates null, so it can run when nothing is
    /// playing.
    /// </summary>
    private void Stop()
    {
        remote?.Cancel();
        player?.Stop();
        playing?.Dispose();
        playing = null;
        mediaInput?.Dispose();
        mediaInput = null;
        remote?.Dispose();
        remote = null;
    }

    /// <summary>
    /// The server logout is best effort: whatever it returns, the token is cleared and the login
    /// screen shown. An error still propagates afterwards to Guard, which reports it on the new
    /// screen.
    /// </summary>
    private Task Logout()
    {
        return Guard(async () =>
        {
            try { await Api("/api/pelvivia-lite/auth", new { action = "logout" }); } finally
            {
                token = "";
                SaveToken();
                LoginScreen();
            }
        });
    }

    /// <summary>
    /// Reads a JSON manifest with version and url. When the version is newer than the assembly's,
    /// it offers to open the installer link in the browser. The link is resolved against the
    /// production base and accepted only for https, the portal's host or its www form, and a path
    /// under /downloads/. Any failure is silently ignored.
    /// </summary>
    private async Task CheckUpdate()
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(baseUrl + "/downloads/pelvivia-lite-windows.json");
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            // A missing assembly version counts as 0.0, so any parsable published version is
            // newer.
            Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            if (Version.TryParse(root.GetProperty("version").GetString(), out var latest) && latest > current)
            {
                // A relative url such as "/downloads/setup.exe" resolves under the production base
                // and passes the path check.
                Uri installer = new(new Uri(ProductionUrl), root.GetProperty("url").GetString()!);
                if (installer.Scheme != Uri.UriSchemeHttps ||
                    installer.Host is not ("media-portal.example" or "www.media-portal.example") ||
                    !installer.AbsolutePath.StartsWith("/downloads/"))
                {
                    return;
                }
                if (MessageBox.Show(this, $"Une nouvelle version PelviVia Lite ({latest}) est disponible. Télécharger la mise à jour ?", "PelviVia Lite", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(installer.ToString()) { UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the token, or an empty string when remember is off, encrypted with DPAPI for the
    /// current Windows user, and stores the remember flag and identifier as plain JSON. It runs on
    /// sign-in, password change, reset, sign-out and session expiry, so unticking remember wipes
    /// the stored session at the next of these.
    /// </summary>
    private void SaveToken()
    {
        string file = Path.Combine(appData, "session.dat");
        var data = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(remember ? token : ""), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(file, data);
        File.WriteAllText(Path.Combine(appData, "preferences.json"), JsonSerializer.Serialize(new RememberedLogin(remember, remember ? login : "")));
    }

    /// <summary>
    /// Returns an empty token when remembering is off, when the file is absent, or when decryption
    /// fails, for instance for a file written by another Windows user.
    /// </summary>
    private string LoadToken()
    {
        try
        {
            string file = Path.Combine(appData, "session.dat");
            if (!remember || !File.Exists(file)) return "";
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Shape of preferences.json, serialised with its default property names.
    /// </summary>
    private sealed record RememberedLogin(bool Remember, string Identifier);
    /// <summary>
    /// Deserialised case-insensitively from the media endpoint. FilePath identifies an item across
    /// refreshes and selections, and Type chooses the preview and playback branch.
    /// </summary>
    private sealed record MediaItem(string FilePath, string FileName, string Type, long? ExpiresAt, string Message);
}
