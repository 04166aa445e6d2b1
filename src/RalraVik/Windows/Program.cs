namespace RalraVik.Windows;

static class Program
{
    /// <summary>
    /// WinForms and its common dialogs need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
