/*
 * Builds the session and its tray icon, starts the session, then runs the Forms message loop until
 * exit.
 */
namespace Sidekik;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        var session = new Session();
        using var tray = new Tray(session);
        session.Start();
        System.Windows.Forms.Application.Run();
    }
}
