/*
 * Drives the signed-in media library through its window and checks what it shows. Each test starts
 * an App whose Portal controls the media files and which of them the user is assigned. The tests
 * then sign in, select, play or refresh through Ui, and wait on visible text. The player's time
 * label reads "elapsed / total" and shows "00:00 / —" once stopped.
 */
namespace RalraVik.Windows.Tests;

public class LibraryTests
{
    /// <summary>
    /// Takes the first visible label containing " / ", which in these tests is the player's time
    /// label.
    /// </summary>
    private static string Time() => Ui.Run(() => Ui.Visible().OfType<Label>().First(label => label.Text.Contains(" / ")).Text);

    /// <summary>
    /// Yields null when no preview box is visible or it holds no image, so waits on a width simply
    /// keep polling.
    /// </summary>
    private static int? PreviewWidth() => Ui.Visible().OfType<PictureBox>().FirstOrDefault(box => box.AccessibleName == "Aperçu du média")?.Image?.Width;

    private static void Select(string fileName) => Ui.Run(() =>
    {
        var list = Ui.Find<ListBox>("Mes médias attribués");
        // Items are matched by their displayed text; an absent name gives IndexOf −1, which clears
        // the selection instead of throwing.
        list.SelectedIndex = list.Items.Cast<object>().Select(list.GetItemText).ToList().IndexOf(fileName);
    });

    /// <summary>Signs in with a tone of the given length as the one assigned media, and selects it.</summary>
    private static void SelectAssignedTone(App app, int seconds)
    {
        Ui.WriteTone(Path.Combine(app.Portal.Data, "media", "ton.wav"), seconds);
        app.Portal.Assign("ton.wav");
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("1 média(s)");
        Select("ton.wav");
    }

    [Fact]
    public void AnAudioPlaysSeeksAndStops()
    {
        using var app = new App();
        SelectAssignedTone(app, 20);
        Ui.Click("Lire");
        // Waiting for a total of 00:20 and a non-zero elapsed time proves the tone is both loaded
        // and advancing.
        Ui.WaitFor(() => Time() is { } time && time.EndsWith("/ 00:20") && !time.StartsWith("00:00"), "the time to advance");
        var slider = Ui.Find<TrackBar>("Position dans le média");
        // Setting Value between a simulated press and release imitates a user drag, so the seek is
        // made as one move on release.
        Ui.Mouse(slider, "OnMouseDown", 0, 0);
        Ui.Run(() => slider.Value = 750);
        Ui.Mouse(slider, "OnMouseUp", 0, 0);
        // The test expects 750 to land at 15 s on this 20 s tone; 00:16 is also accepted because
        // playback keeps going before the label is read.
        Ui.WaitFor(() => Time().StartsWith("00:15") || Time().StartsWith("00:16"), "the seek to 15 s");
        Ui.Click("Arrêter");
        Ui.WaitFor(() => Time() == "00:00 / —", "the player to stop");
    }

    [Fact]
    public void AMediaRevokedAfterListingDoesNotPlay()
    {
        using var app = new App();
        SelectAssignedTone(app, 2);
        // Assigning nothing revokes the tone after it was already listed and selected.
        app.Portal.Assign();
        Ui.Click("Lire");
        Ui.Expect("Ce média a expiré ou son accès a été révoqué.");
        // The pause checks that the player stays stopped rather than starting late.
        Thread.Sleep(1000);
        Assert.Equal("00:00 / —", Time());
    }

    [Fact]
    public void SearchRefreshRevocationAndPreviews()
    {
        using var app = new App();
        // These four bytes are not a playable video; only the clip.png thumbnail beside it is
        // meant to supply the preview.
        File.WriteAllBytes(Path.Combine(app.Portal.Data, "media", "clip.mp4"), [0, 0, 0, 24]);
        using (var thumbnail = new Bitmap(64, 48)) thumbnail.Save(Path.Combine(app.Portal.Data, "media", "clip.png"));
        Ui.WriteTone(Path.Combine(app.Portal.Data, "media", "ton.wav"), 20);
        app.Portal.Assign("affiche.png", "ton.wav");
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("2 média(s)");
        // The uppercase query still finds affiche.png, so the filter is expected to ignore case.
        Ui.Type("Rechercher dans mes médias", "AFFICHE");
        Ui.Expect("1 média(s)");
        // Clearing the query brings back the full list before a selection is made.
        Ui.Type("Rechercher dans mes médias", "");
        Select("affiche.png");
        Ui.WaitFor(() => PreviewWidth() == 320, "the image preview");
        app.Portal.Assign("affiche.png", "ton.wav", "clip.mp4");
        Ui.Click("Actualiser");
        Ui.Expect("3 média(s)");
        Select("clip.mp4");
        // 64 is the width of the thumbnail bitmap written above.
        Ui.WaitFor(() => PreviewWidth() == 64, "the video's thumbnail");
        Select("ton.wav");
        Ui.Click("Lire");
        Ui.WaitFor(() => !Time().StartsWith("00:00"), "the time to advance");
        // Dropping ton.wav while it plays, then refreshing, must show the revocation message and
        // stop the player.
        app.Portal.Assign("affiche.png", "clip.mp4");
        Ui.Click("Actualiser");
        Ui.Expect("Ce média a expiré ou son accès a été révoqué.");
        Ui.WaitFor(() => Time() == "00:00 / —", "the player to stop");
    }

    [Fact]
    public void ADocumentIsDownloadedIntoTheAppData()
    {
        using var app = new App();
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        // Without an Assign call, the portal's own assignment gives two media, bienvenue.txt among
        // them.
        Ui.Expect("2 média(s)");
        Select("bienvenue.txt");
        Ui.Click("Lire");
        string documents = Path.Combine(AppContext.BaseDirectory, "recette-data", "documents");
        // SingleOrDefault fails if more than one .txt file is saved; the wait returns the path
        // once exactly one appears.
        string saved = Ui.WaitFor(() => Directory.Exists(documents) ? Directory.GetFiles(documents, "*.txt").SingleOrDefault() : null, "the downloaded document")!;
        // Bytes are compared inside a wait because the file can exist before its download has
        // finished.
        Ui.WaitFor(() => File.ReadAllBytes(saved).SequenceEqual(File.ReadAllBytes(Path.Combine(app.Portal.Data, "media", "bienvenue.txt"))), "the document's bytes");
    }
}
