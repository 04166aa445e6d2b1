/*
 * Plays local files and M3U lists chosen from the sign-in screen, and checks the version question
 * at start-up. Local files live in a fresh temporary folder that is deleted afterwards. The update
 * test writes a version manifest into the portal's public downloads before the app starts, since
 * that manifest is what the start compares against.
 */
namespace RalraVik.Windows.Tests;

public class LocalAndUpdateTests
{
    [Fact]
    public void LocalFilesAndM3UListsPlay()
    {
        using var app = new App();
        // A new GUID per run keeps parallel or leftover runs from sharing a folder.
        string folder = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Ui.WriteTone(Path.Combine(folder, "un.wav"), 20);
        Ui.WriteTone(Path.Combine(folder, "deux.wav"), 30);
        // Only the two file lines are expected as entries, so the #EXTM3U and #EXTINF lines must
        // be skipped.
        File.WriteAllText(Path.Combine(folder, "liste.m3u"), "#EXTM3U\nun.wav\n#EXTINF:30,Deux\ndeux.wav\n");
        // This list contains only comment lines, so it has no entries and must be refused.
        File.WriteAllText(Path.Combine(folder, "vide.m3u"), "#EXTM3U\n# rien\n");
        try
        {
            Ui.Click("Ouvrir un fichier local ou une liste M3U");
            Ui.ChooseFile(Path.Combine(folder, "un.wav"));
            Ui.Expect("Lecture locale");
            Ui.WaitFor(() => Ui.Visible().Any(label => label.Text.EndsWith(" / 00:20") && !label.Text.StartsWith("00:00")), "the local file to play");
            Ui.Click("Revenir à la connexion");
            Ui.Click("Ouvrir un fichier local ou une liste M3U");
            Ui.ChooseFile(Path.Combine(folder, "vide.m3u"));
            Ui.Expect("Cette liste M3U est vide.");
            Ui.Click("Revenir à la connexion");
            Ui.Click("Ouvrir un fichier local ou une liste M3U");
            Ui.ChooseFile(Path.Combine(folder, "liste.m3u"));
            var entries = Ui.Find<ListBox>("Liste M3U locale");
            Assert.Equal(["un.wav", "deux.wav"], Ui.Run(() => entries.Items.Cast<string>().ToArray()));
            // Index 1 is deux.wav, whose 30 s length is what the next wait checks.
            Ui.Run(() => entries.SelectedIndex = 1);
            Ui.Click("Lire la sélection");
            Ui.Expect("deux.wav");
            Ui.WaitFor(() => Ui.Visible().Any(label => label.Text.EndsWith(" / 00:30") && !label.Text.StartsWith("00:00")), "the chosen entry to play");
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("43.0.0", true)]
    [InlineData("42.9.7", false)]
    public void TheStartAsksAboutANewerVersionOnly(string version, bool asked)
    {
        var portal = new Portal();
        portal.Write(Path.Combine("public", "downloads", "pelvivia-lite-windows.json"), $"{{\"version\":\"{version}\",\"url\":\"/downloads/pelvivia-lite-{version}.exe\"}}");
        using var app = new App(portal);
        // This waits for the login screen, so the start-up check has begun before anything is
        // asserted.
        Ui.Find<Button>("Se connecter");
        // With no question expected, the pause gives the check time to run before its absence is
        // asserted.
        if (!asked) Thread.Sleep(2000);
        var question = asked ? Ui.WaitFor(() => Ui.Visible().OfType<Form>().FirstOrDefault(window => window.Text == "PelviVia Lite"), "the update question") : null;
        Assert.Equal(asked, Ui.Run(() => Ui.Visible().OfType<Form>().Any(window => window.Text == "PelviVia Lite")));
        // Answering No dismisses the question, so the app can close when disposed.
        if (question != null) Ui.Post(() => question.DialogResult = DialogResult.No);
    }
}
