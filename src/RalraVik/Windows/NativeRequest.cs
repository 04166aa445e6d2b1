using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace RalraVik.Windows;
/// <summary>Shared client operations, validation and JPEG preparation.</summary>
internal static class NativeRequest
{
    internal static void Validate(IReadOnlyDictionary<string, string> fields, int relationship)
    {
        if (fields["firstName"].Length < 2 || fields["lastName"].Length < 2) throw new InvalidOperationException("Indiquez votre prénom et votre nom (au moins deux caractères).");
        // The parsed address must match the input exactly, which rejects display-name forms and
        // surrounding spaces that TryCreate would otherwise accept.
        if (!MailAddress.TryCreate(fields["email"], out var parsed) || parsed.Address != fields["email"]) throw new InvalidOperationException("Vérifiez votre adresse électronique.");
        // Spaces, brackets, dots and hyphens are removed first. What remains must be a + followed
        // by 7 to 15 digits, with no leading zero after the +.
        if (!Regex.IsMatch(Regex.Replace(fields["phone"], @"[\s().-]", ""), @"^\+[1-9]\d{6,14}$")) throw new InvalidOperationException("Indiquez votre téléphone avec le signe + suivi de votre indicatif de pays et de votre numéro.");
        if (relationship == 3 && fields["relationshipDetail"].Length == 0) throw new InvalidOperationException("Précisez votre lien avec Nordel Conseil.");
    }
    internal static byte[] PreparePhoto(string file)
    {
        var size = new FileInfo(file).Length;
        // Empty files and files over 5 MiB (5,242,880 bytes) are rejected before any decoding.
        if (size is < 1 or > 5 * 1048576) throw new InvalidOperationException("Choisissez une photo de 5 Mo maximum.");
        using var source = Image.FromFile(file);
        return PreparePhoto(source);
    }
    internal static byte[] PreparePhoto(Image source)
    {
        // Each pass shrinks the longest side further, trying 1024, then 768, then 512 pixels, and
        // stops at the first JPEG that fits in 256 KiB. The size ratio is capped at 1, so smaller
        // images are never enlarged.
        foreach (var maximumSide in new[] { 1024, 768, 512 })
        {
            var ratio = Math.Min(1, (double)maximumSide / Math.Max(source.Width, source.Height));
            // Each side is kept at least one pixel wide. A 4000×10 image at 1024 gives a ratio of
            // 0.256, a width of 1024 and a height of 2.
            using var canvas = new Bitmap(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)), PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(canvas))
            {
                // The 24-bit canvas has no alpha channel, so transparent areas of the source come
                // out white instead of an undefined color.
                graphics.Clear(Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, canvas.Width, canvas.Height);
            }
            var encoder = ImageCodecInfo.GetImageEncoders().Single(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, 80L);
            using var output = new MemoryStream();
            canvas.Save(output, encoder, parameters);
            if (output.Length <= 256 * 1024) return output.ToArray();
        }
        throw new InvalidOperationException("Cette photo est trop complexe. Choisissez une photo de portrait plus simple.");
    }
    internal static async Task<JsonElement> Submit(HttpClient http, string baseUrl, IReadOnlyDictionary<string, string> values, int relation, byte[] photo, IProgress<int> progress, CancellationToken cancellation)
    {
        using var form = new MultipartFormDataContent();
        foreach (var pair in values) form.Add(new StringContent(pair.Value), pair.Key);
        // The relationship code is an index into this array, so it must be between 0 and 3. Index
        // 3 ("autre") is also the one that requires a relationship detail during validation.
        form.Add(new StringContent(new[] { "prestataire", "employe", "non_employe", "autre" }[relation]), "relationship");
        using var image = new ByteArrayContent(photo); image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(image, "identityPhoto", "portrait.jpg");
        var body = await form.ReadAsByteArrayAsync(cancellation);
        // The whole body is buffered first so its length is known and upload progress can be
        // counted against it; HTTP/1.1 is required exactly, so a server that only offers another
        // version fails the request.
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/pelvivia-lite/requests") { Version = HttpVersion.Version11, VersionPolicy = HttpVersionPolicy.RequestVersionExact, Content = new ProgressContent(body, form.Headers.ContentType!, progress) };
        using var response = await http.SendAsync(request, cancellation);
        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge) throw new InvalidOperationException("La photo est trop volumineuse pour le serveur. Choisissez une autre photo.");
        if (response.StatusCode == HttpStatusCode.Conflict) throw new InvalidOperationException("Une demande existe déjà pour cette adresse électronique ou ce téléphone. Attendez sa validation par Nordel Conseil.");
        if ((int)response.StatusCode >= 500) throw new InvalidOperationException("Le service est momentanément indisponible. Vos informations sont conservées ; réessayez plus tard.");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Vérifiez les informations et la photo de votre demande, puis réessayez.");
        using var payload = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        // A successful status is not enough on its own; the JSON must also contain "ok": true. The
        // root is cloned because the document is disposed when the method returns.
        if (!payload.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) throw new InvalidOperationException("La confirmation du serveur est invalide. Vérifiez votre connexion avant de réessayer.");
        return payload.RootElement.Clone();
    }
    /// <summary>
    /// An InvalidOperationException keeps its message only if it begins with one of the known
    /// user-facing openings. Any other message is replaced by the generic text.
    /// </summary>
    internal static string FrenchError(Exception error) => error switch
    {
        OperationCanceledException => "Cette opération a dépassé le délai prévu ou a été interrompue. Vérifiez votre connexion, puis réessayez.",
        HttpRequestException => "Le serveur n’est pas joignable pour le moment. Vérifiez votre connexion, puis réessayez.",
        IOException => "La photo ou le fichier ne peut pas être lu. Vérifiez qu’il est toujours disponible, puis sélectionnez-le à nouveau.",
        JsonException => "Le serveur n’a pas renvoyé une réponse valide. Réessayez plus tard.",
        ApiException api => api.Message,
        InvalidOperationException when Regex.IsMatch(error.Message, "^(Indiquez|Vérifiez|Précisez|Sélectionnez|Choisissez|Saisissez|Copiez|Cette photo|La photo|Une demande|Le service|Les mots|Photo de|Document de|La confirmation|Identifiants|Connexion|Ce média|Changez)") => error.Message,
        _ => "Une erreur inattendue a empêché cette opération. Réessayez. Si le problème persiste, contactez contact@assistance.example."
    };
    private sealed class ProgressContent : HttpContent
    {
        private readonly byte[] bytes;
        private readonly IProgress<int> progress;
        public ProgressContent(byte[] bytes, MediaTypeHeaderValue contentType, IProgress<int> progress)
        {
            this.bytes = bytes;
            this.progress = progress;
            Headers.ContentType = contentType;
        }
        protected override bool TryComputeLength(out long length) { length = bytes.Length; return true; }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => Write(stream, CancellationToken.None);
#if NET5_0_OR_GREATER
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellation) => Write(stream, cancellation);
#endif
        private async Task Write(Stream stream, CancellationToken cancellation)
        {
            int offset = 0; const int chunk = 16 * 1024;
            // Progress is the percentage of bytes written so far, reported after each 16 KiB
            // chunk; for a 40,000-byte body it reports 40, 81 and then 100.
            while (offset < bytes.Length) { var count = Math.Min(chunk, bytes.Length - offset); await stream.WriteAsync(bytes.AsMemory(offset, count), cancellation); progress.Report((offset + count) * 100 / bytes.Length); offset += chunk; }
        }
    }
}
