// Stand-in for the media portal that the program talks to, which cannot be had here.
// A small ASP.NET Core server over the files in its data folder (--data DIR, default ./data):
// accounts.json, assignments.json, media/, public/ (update manifest, privacy text); it writes
// outbox.txt (the mails it "sends") and requests/ (account requests with their photos).
// Start: dotnet run --project stubs/media-portal -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
string mediaRoot = Path.Combine(data, "media");
var tokens = new ConcurrentDictionary<string, string>();
var codes = new ConcurrentDictionary<string, (string Login, DateTimeOffset Expires)>();
object files = new();
const string Api = "/api/pelvivia-lite";

JsonArray ReadArray(string name) => (JsonArray)JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)))!;
JsonArray Accounts() => ReadArray("accounts.json");
void SaveAccounts(JsonArray accounts) => File.WriteAllText(Path.Combine(data, "accounts.json"), accounts.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
string Text(JsonNode? node, string name) => node?[name]?.GetValue<string>() ?? "";
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
JsonObject User(JsonNode account) => new() { ["login"] = Text(account, "login"), ["mustChangePassword"] = account["mustChangePassword"]?.GetValue<bool>() == true };
string NewToken(string login) { var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)); tokens[token] = login; return token; }
string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var login) ? login : null;
void EndTokens(string login) { foreach (var pair in tokens.Where(pair => pair.Value == login)) tokens.TryRemove(pair.Key, out _); }
string MediaType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
{
    ".mp4" or ".mkv" or ".ts" or ".mov" or ".avi" or ".webm" => "video",
    ".mp3" or ".wav" or ".flac" or ".aac" or ".m4a" or ".ogg" => "audio",
    ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" => "image",
    _ => "document"
};
// Assignments are read at each request, so editing the file grants or revokes at once.
IEnumerable<JsonNode> Assigned(string login) => ReadArray("assignments.json").OfType<JsonNode>().Where(item =>
    string.Equals(Text(item, "login"), login, StringComparison.OrdinalIgnoreCase) &&
    (item["expiresAt"]?.GetValue<long>() is not { } expires || expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(data, "public")) });

app.MapGet(Api + "/auth", (HttpRequest request) =>
{
    var login = Bearer(request);
    var account = Accounts().FirstOrDefault(item => Text(item, "login") == login);
    return account == null ? Error(401, "Votre session a expiré.") : Results.Json(new { user = User(account) });
});

app.MapPost(Api + "/auth", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (files)
    {
        var accounts = Accounts();
        switch (Text(body, "action"))
        {
            case "login":
                string identifier = Text(body, "login");
                var account = accounts.FirstOrDefault(item => identifier.Length > 0 &&
                    (string.Equals(Text(item, "login"), identifier, StringComparison.OrdinalIgnoreCase) || string.Equals(Text(item, "email"), identifier, StringComparison.OrdinalIgnoreCase)));
                if (account == null || Text(account, "password") != Text(body, "password")) return Error(401, "Identifiants incorrects. Vérifiez votre identifiant et votre mot de passe.");
                return Results.Json(new { token = NewToken(Text(account, "login")), user = User(account) });
            case "password":
                var login = Bearer(request);
                var user = accounts.FirstOrDefault(item => Text(item, "login") == login);
                if (user == null) return Error(401, "Votre session a expiré.");
                if (Text(user, "password") != Text(body, "currentPassword")) return Error(400, "Le mot de passe initial est incorrect.");
                if (Text(body, "newPassword").Length < 12) return Error(400, "Le nouveau mot de passe doit contenir au moins 12 caractères.");
                user["password"] = Text(body, "newPassword");
                user["mustChangePassword"] = false;
                SaveAccounts(accounts);
                EndTokens(login!);
                return Results.Json(new { token = NewToken(login!), user = User(user) });
            case "logout":
                string header = request.Headers.Authorization.ToString();
                if (header.StartsWith("Bearer ")) tokens.TryRemove(header[7..], out _);
                return Results.Json(new { ok = true });
            default:
                return Error(400, "Action inconnue.");
        }
    }
});

app.MapPost(Api + "/recovery", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    lock (files)
    {
        var accounts = Accounts();
        if (Text(body, "action") == "request")
        {
            string identifier = Text(body, "login");
            var account = accounts.FirstOrDefault(item =>
                string.Equals(Text(item, "login"), identifier, StringComparison.OrdinalIgnoreCase) || string.Equals(Text(item, "email"), identifier, StringComparison.OrdinalIgnoreCase));
            if (account != null)
            {
                string code = new(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());
                codes[code] = (Text(account, "login"), DateTimeOffset.UtcNow.AddMinutes(15));
                File.AppendAllText(Path.Combine(data, "outbox.txt"), $"To: {Text(account, "email")}\nSubject: Votre code de récupération\n\n{code}\n\n");
            }
            return Results.Json(new { message = "Si un compte correspond, un code vient d’être envoyé à son adresse électronique." });
        }
        if (Text(body, "action") != "reset") return Error(400, "Action inconnue.");
        if (!codes.TryRemove(Text(body, "code").ToUpperInvariant(), out var entry) || entry.Expires < DateTimeOffset.UtcNow)
            return Error(400, "Ce code est invalide, déjà utilisé ou expiré. Demandez un nouveau code.");
        string password = Text(body, "password");
        if (password.Length is < 12 or > 128) return Error(400, "Le mot de passe doit contenir de 12 à 128 caractères.");
        var owner = accounts.First(item => Text(item, "login") == entry.Login)!;
        owner["password"] = password;
        owner["mustChangePassword"] = false;
        SaveAccounts(accounts);
        EndTokens(entry.Login);
        return Results.Json(new { message = "Votre mot de passe a été modifié." });
    }
});

app.MapPost(Api + "/requests", async (HttpRequest request) =>
{
    if (request.ContentLength is null or > 1024 * 1024) return Error(413, "Demande trop volumineuse.");
    var form = await request.ReadFormAsync();
    string[] required = ["firstName", "lastName", "email", "phone", "relationship"];
    var photo = form.Files["identityPhoto"];
    if (photo == null || photo.Length == 0 || required.Any(name => string.IsNullOrWhiteSpace(form[name]))) return Error(400, "Champ manquant.");
    string folder = Path.Combine(data, "requests");
    lock (files)
    {
        Directory.CreateDirectory(folder);
        var known = Accounts().Concat(Directory.GetFiles(folder, "*.json").Select(file => JsonNode.Parse(File.ReadAllText(file))!));
        if (known.Any(item => string.Equals(Text(item, "email"), form["email"], StringComparison.OrdinalIgnoreCase) || Text(item, "phone") == form["phone"]))
            return Error(409, "Une demande existe déjà.");
        string id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var saved = new JsonObject();
        foreach (var field in form) saved[field.Key] = field.Value.ToString();
        File.WriteAllText(Path.Combine(folder, id + ".json"), saved.ToJsonString());
        using var output = File.Create(Path.Combine(folder, id + ".jpg"));
        photo.CopyTo(output);
    }
    return Results.Json(new { ok = true, message = "Votre demande a bien été reçue. Vous recevrez vos identifiants par courriel après sa validation." });
});

app.MapGet(Api + "/media", (HttpRequest request, string? action, string? file) =>
{
    var login = Bearer(request);
    if (login == null) return Error(401, "Votre session a expiré.");
    var assigned = Assigned(login).ToList();
    if (action == null)
        return Results.Json(new
        {
            media = assigned.Select(item => new
            {
                filePath = Text(item, "file"),
                fileName = Path.GetFileName(Text(item, "file")),
                type = MediaType(Text(item, "file")),
                expiresAt = item["expiresAt"]?.GetValue<long>(),
                message = Text(item, "message")
            })
        });
    string path = Path.GetFullPath(Path.Combine(mediaRoot, file ?? ""));
    if (!assigned.Any(item => Text(item, "file") == file) || !path.StartsWith(mediaRoot + Path.DirectorySeparatorChar))
        return Error(403, "Ce média a expiré ou son accès a été révoqué.");
    if (action == "thumbnail")
    {
        string? thumbnail = new[] { ".jpg", ".jpeg", ".png" }.Select(extension => Path.ChangeExtension(path, extension)).FirstOrDefault(File.Exists);
        return thumbnail == null ? Results.NotFound() : Results.File(thumbnail, thumbnail.EndsWith(".png") ? "image/png" : "image/jpeg");
    }
    return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
});

app.Run();
