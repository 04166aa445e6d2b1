/*
 * Checks that the app starts on its login screen and shows no message about the multimedia engine.
 */
namespace RalraVik.Windows.Tests;

public class StartTests
{
    [Fact]
    public void StartShowsTheLoginScreenWithThePlayerReady()
    {
        using var app = new App();
        Ui.Find<Button>("Se connecter");
        Assert.False(Ui.Shows("moteur multimédia"));
    }
}
