/*
 * Fills the account-request form, crops a generated photo and checks what the portal receives or
 * refuses. Picture writes a 600×400 white image with a red 90×120 block at (400, 100), and Fill
 * and ChoosePhoto drive the form in the order the screen needs. One test checks the saved request,
 * one checks the crop and another cancels a send to a portal that never answers.
 */
using System.Net;
using System.Net.Sockets;

namespace RalraVik.Windows.Tests;

public class RequestTests
{
    private static string Picture()
    {
        string file = Path.Combine(Path.GetTempPath(), "portrait-" + Guid.NewGuid().ToString("N") + ".png");
        using var picture = new Bitmap(600, 400);
        using (var graphics = Graphics.FromImage(picture))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.Red, 400, 100, 90, 120);
        }
        picture.Save(file);
        return file;
    }

    /// <summary>
    /// An empty first name is allowed here so that a test can check validation.
    /// </summary>
    private static void Fill(string firstName, string email)
    {
        Ui.Click("Demander un compte");
        Ui.Type("Prénom", firstName);
        Ui.Type("Nom", "Mbeki");
        Ui.Type("Adresse électronique", email);
        // The assertion checks that this country entry prefills the phone field with "+33" before
        // the number is typed.
        Ui.Run(() => Ui.Find<ComboBox>("Pays et indicatif téléphonique").SelectedIndex = 17);
        Assert.Equal("+33", Ui.Run(() => Ui.Find<TextBox>("Téléphone international (saisie libre)").Text));
        Ui.Type("Téléphone international (saisie libre)", "+33 6 98 76 54 32");
    }

    private static void ChoosePhoto(string file, bool frameTheRedRegion = false)
    {
        Ui.Click("Choisir et recadrer ma photo");
        Ui.ChooseFile(file);
        var canvas = Ui.Find<Panel>("Photo à recadrer");
        if (frameTheRedRegion)
        {
            // The frame starts as 300×400 at (150, 0): its corner is pulled to 90×120, then it is moved to (400, 100).
            var (width, height) = Ui.Run(() => (canvas.Width, canvas.Height));
            // The canvas fits the 600×400 image with its aspect kept and centres it, so image
            // points map to canvas points through scale, left and top.
            float scale = Math.Min(width / 600f, height / 400f), left = (width - 600 * scale) / 2, top = (height - 400 * scale) / 2;
            // Pressing at (450, 400), the frame's bottom-right corner (150 + 300, 0 + 400), and
            // moving to (240, 120) resizes the frame to 90×120.
            Ui.Mouse(canvas, "OnMouseDown", (int)(left + 450 * scale), (int)(top + 400 * scale));
            Ui.Mouse(canvas, "OnMouseMove", (int)(left + 240 * scale), (int)(top + 120 * scale));
            Ui.Mouse(canvas, "OnMouseUp", 0, 0);
            // Pressing at (195, 60), the centre of the new frame, and moving by (+250, +100) to
            // (445, 160) shifts its corner from (150, 0) to (400, 100).
            Ui.Mouse(canvas, "OnMouseDown", (int)(left + 195 * scale), (int)(top + 60 * scale));
            Ui.Mouse(canvas, "OnMouseMove", (int)(left + 445 * scale), (int)(top + 160 * scale));
            Ui.Mouse(canvas, "OnMouseUp", 0, 0);
        }
        Ui.Click("Valider le recadrage");
        Ui.Expect("Photo recadrée prête à être envoyée");
    }

    [Fact]
    public void ARequestWithACroppedPhotoReachesThePortalOnce()
    {
        using var app = new App();
        string picture = Picture();
        try
        {
            // The first name is left empty so the first send is refused.
            Fill("", "awa@example.org");
            ChoosePhoto(picture);
            Ui.Click("Envoyer la demande");
            Ui.Expect("Indiquez votre prénom et votre nom");
            // The refused send must not have written anything to the portal.
            Assert.False(Directory.Exists(Path.Combine(app.Portal.Data, "requests")));
            Ui.Type("Prénom", "Awa");
            Ui.Click("Envoyer la demande");
            Ui.Expect("Demande transmise");
            Ui.Expect("Votre demande a bien été reçue");
            string saved = Directory.GetFiles(Path.Combine(app.Portal.Data, "requests"), "*.jpg").Single();
            // No dragging was done, so the saved crop keeps the frame's starting 300×400 size.
            using (var jpeg = Image.FromFile(saved)) Assert.Equal(new Size(300, 400), jpeg.Size);
            Assert.Contains("6 98 76 54 32", File.ReadAllText(Path.ChangeExtension(saved, ".json")));
            Ui.Click("Revenir à la connexion");
            // Only the case of the address differs, yet the portal is expected to treat it as the
            // same request.
            Fill("Awa", "AWA@example.org");
            ChoosePhoto(picture);
            Ui.Click("Envoyer la demande");
            Ui.Expect("Une demande existe déjà pour cette adresse");
        }
        finally { File.Delete(picture); }
    }

    [Fact]
    public void TheCropKeepsTheFramedRegionAndAnUnreadableFileIsRefused()
    {
        using var app = new App();
        // The broken file gets a .png extension but holds text, so only its content can reveal
        // that it is unreadable.
        string picture = Picture(), broken = Path.ChangeExtension(Path.GetTempFileName(), ".png");
        File.WriteAllText(broken, "pas une image");
        try
        {
            Ui.Click("Demander un compte");
            Ui.Click("Choisir et recadrer ma photo");
            Ui.ChooseFile(broken);
            Ui.Expect("La photo choisie ne peut pas être lue");
            ChoosePhoto(picture, frameTheRedRegion: true);
            using var cropped = Ui.Run(() => new Bitmap(Ui.Find<PictureBox>("Aperçu de la photo recadrée").Image));
            // A 90×120 crop is expected, with two pixels of slack for rounding when canvas points
            // are converted back to image points.
            Assert.InRange(cropped.Width, 88, 92);
            Assert.InRange(cropped.Height, 118, 122);
            // Two corner pixels set in from the edges and the centre must all be red, so the crop
            // covers the red block and no white.
            foreach (var (x, y) in new[] { (4, 4), (cropped.Width - 5, cropped.Height - 5), (cropped.Width / 2, cropped.Height / 2) })
            {
                var pixel = cropped.GetPixel(x, y);
                Assert.True(pixel.R > 200 && pixel.G < 60 && pixel.B < 60, $"{pixel} at {x},{y}");
            }
        }
        finally { File.Delete(picture); File.Delete(broken); }
    }

    [Fact]
    public void ASendInProgressCanBeCancelled()
    {
        // A portal that accepts the connection and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Port 0 lets the system pick a free port; the variable is set before the form opens, so
        // the app uses this listener as its portal.
        Environment.SetEnvironmentVariable("MEDIA_PORTAL_URL", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
        string picture = Picture();
        // The form is opened directly rather than through App and is closed in finally.
        var form = Ui.Open();
        try
        {
            Fill("Awa", "awa@example.org");
            ChoosePhoto(picture);
            Ui.Click("Envoyer la demande");
            Ui.Expect("Envoi");
            Ui.Click("Annuler l’envoi");
            Ui.Expect("Cette opération a dépassé le délai prévu ou a été interrompue");
        }
        finally { Ui.Close(form); File.Delete(picture); silent.Stop(); }
    }
}
