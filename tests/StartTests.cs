namespace RalraVik.Windows.Tests;

public class StartTests
{
    [Fact]
    public void StartShowsTheLoginScreenWithThePlayerReady()
    {
        using var portal = new Portal();
        var form = Ui.Open();
        try
        {
            Ui.Find<Button>("Se connecter");
            Assert.False(Ui.Shows("moteur multimédia"));
        }
        finally { Ui.Close(form); }
    }
}
