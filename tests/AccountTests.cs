namespace RalraVik.Windows.Tests;

public class AccountTests
{
    [Fact]
    public void SignInByEmailListsTheMediaAndAWrongPasswordStaysOnTheLoginScreen()
    {
        using var app = new App();
        // The login button is still found after a failed sign-in, so the login screen remains
        // shown.
        Ui.SignIn("camille", "wrong password");
        Ui.Expect("Identifiants incorrects");
        Ui.Find<Button>("Se connecter");
        // The email is given in upper case, so the sign-in only succeeds if the match ignores
        // case.
        Ui.SignIn("CAMILLE@example.org", "Fleuve-Ardent-2026");
        Ui.Expect("Connecté · camille");
        // This relies on the shipped portal data assigning two media to this account.
        Ui.Expect("2 média(s)");
        Assert.Equal(2, Ui.Run(() => Ui.Find<ListBox>("Mes médias attribués").Items.Count));
    }

    [Fact]
    public void FirstSignInMustChangeThePassword()
    {
        using var app = new App();
        Ui.SignIn("noah", "Initial-8421");
        Ui.Expect("Sécuriser mon compte");
        Ui.Type("Mot de passe initial", "Initial-8421");
        // A short password is rejected before the confirmation is compared, so each message is
        // checked on its own.
        Ui.Type("Nouveau mot de passe", "short");
        Ui.Type("Confirmer le nouveau mot de passe", "short");
        Ui.Click("Enregistrer mon nouveau mot de passe");
        Ui.Expect("au moins 12 caractères");
        Ui.Type("Nouveau mot de passe", "Rive-Gauche-2027");
        Ui.Type("Confirmer le nouveau mot de passe", "Rive-Gauche-2026");
        Ui.Click("Enregistrer mon nouveau mot de passe");
        Ui.Expect("Les mots de passe doivent correspondre");
        Ui.Type("Confirmer le nouveau mot de passe", "Rive-Gauche-2027");
        Ui.Click("Enregistrer mon nouveau mot de passe");
        Ui.Expect("Connecté · noah");
        Ui.Click("Se déconnecter");
        // After the change, the initial password must be refused.
        Ui.SignIn("noah", "Initial-8421");
        Ui.Expect("Identifiants incorrects");
        Ui.SignIn("noah", "Rive-Gauche-2027");
        Ui.Expect("Connecté · noah");
    }

    [Fact]
    public void RememberedSessionResumesAtStartAndAnEndedOneSaysSo()
    {
        using var app = new App();
        Ui.Run(() => Ui.Find<CheckBox>("Mémoriser mon identifiant et ma session").Checked = true);
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("Connecté · camille");
        // Restart keeps the app data, so the remembered session is resumed without signing in.
        app.Restart();
        Ui.Expect("Connecté · camille");
        // A new portal knows none of the old tokens.
        app.Restart(new Portal());
        Ui.Expect("Votre session a expiré");
        // The identifier stays remembered even when the session has ended.
        Assert.Equal("camille", Ui.Run(() => Ui.Find<TextBox>("Identifiant ou adresse électronique").Text));
    }

    [Fact]
    public void WithoutRememberTheNextStartShowsAnEmptyIdentifier()
    {
        using var app = new App();
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("Connecté · camille");
        // Without the remember box, a restart shows the login screen even on the same app data.
        app.Restart();
        Ui.Find<Button>("Se connecter");
        Assert.Equal("", Ui.Run(() => Ui.Find<TextBox>("Identifiant ou adresse électronique").Text));
    }

    [Fact]
    public void ARecoveryCodeFromTheOutboxSetsANewPassword()
    {
        using var app = new App();
        Ui.Click("Mot de passe oublié ?");
        Ui.Click("Recevoir mon code par courriel");
        // Asking for a code with no identifier first prompts for one.
        Ui.Expect("Saisissez votre identifiant");
        Ui.Type("Identifiant ou adresse électronique", "camille");
        Ui.Click("Recevoir mon code par courriel");
        Ui.Expect("Si un compte correspond");
        string outbox = File.ReadAllText(Path.Combine(app.Portal.Data, "outbox.txt"));
        Assert.Contains("To: camille@example.org", outbox);
        // The code is taken as the only line of exactly eight capitals and digits in the outbox.
        string code = System.Text.RegularExpressions.Regex.Match(outbox, @"^[A-Z0-9]{8}$", System.Text.RegularExpressions.RegexOptions.Multiline).Value;
        Ui.Click("J’ai reçu mon code");
        // A wrong code is tried first. It is chosen to differ from the real one, and the failure
        // must not use up the real code.
        Ui.Type("Code de récupération (8 caractères)", code == "ZZZZ2222" ? "ZZZZ3333" : "ZZZZ2222");
        Ui.Type("Nouveau mot de passe (12 à 128 caractères)", "Nouvelle-Aube-2027");
        Ui.Type("Confirmer le nouveau mot de passe", "Nouvelle-Aube-2027");
        Ui.Click("Enregistrer mon nouveau mot de passe");
        Ui.Expect("Ce code est invalide");
        Ui.Type("Code de récupération (8 caractères)", code);
        Ui.Click("Enregistrer mon nouveau mot de passe");
        Ui.Expect("Votre mot de passe a été modifié");
        Ui.SignIn("camille", "Nouvelle-Aube-2027");
        Ui.Expect("Connecté · camille");
    }

    [Fact]
    public void SignOutEndsTheTokenOnThePortal()
    {
        using var app = new App();
        Ui.Run(() => Ui.Find<CheckBox>("Mémoriser mon identifiant et ma session").Checked = true);
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("Connecté · camille");
        byte[] saved = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "recette-data", "session.dat"));
        // The saved session is DPAPI-protected for the current user, so it can be read back here
        // to get the raw token.
        string token = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(saved, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        Ui.Click("Se déconnecter");
        Ui.Find<Button>("Se connecter");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // After sign-out, the portal must answer 401 to the old token.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, http.GetAsync(app.Portal.Url + "/api/pelvivia-lite/auth").Result.StatusCode);
    }

    [Fact]
    public void ATokenEndedOnThePortalLeadsBackToTheLoginAtTheNextRefresh()
    {
        using var app = new App();
        Ui.SignIn("camille", "Fleuve-Ardent-2026");
        Ui.Expect("Connecté · camille");
        // A password reset on the portal's side ends every token of the account.
        using var http = new HttpClient();
        http.PostAsync(app.Portal.Url + "/api/pelvivia-lite/recovery", new StringContent("{\"action\":\"request\",\"login\":\"camille\"}")).Wait();
        // This assumes no line before the code in the outbox is eight characters long.
        string code = File.ReadAllLines(Path.Combine(app.Portal.Data, "outbox.txt")).First(line => line.Length == 8);
        http.PostAsync(app.Portal.Url + "/api/pelvivia-lite/recovery", new StringContent("{\"action\":\"reset\",\"code\":\"" + code + "\",\"password\":\"Nouvelle-Aube-2027\"}")).Wait();
        Ui.Click("Actualiser");
        Ui.Expect("Votre session a expiré");
        Ui.Find<Button>("Se connecter");
    }
}
