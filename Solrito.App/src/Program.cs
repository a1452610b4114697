/*
 * Starts the app once per Windows user. A later start hands its first argument, or "show", to the
 * running one through a named pipe and exits; the running one passes each message to
 * Shell.Received on the dispatcher. The first start registers the solrito: URL scheme for this
 * exe, so the browser's sign-in callback arrives as such a message, then reads the preferences,
 * sets the language and theme, wires the Core objects to the shell and runs until Quit shuts the
 * application down.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using Solrito.Core;

namespace Solrito.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The user's SID names both the mutex and the pipe, so other users' instances never meet.
        string name = "Solrito-" + WindowsIdentity.GetCurrent().User.Value;
        using var instance = new Mutex(true, name, out bool first);
        if (!first) { Hand(name, args.FirstOrDefault() ?? "show"); return; }
        RegisterScheme();

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        if (Prefs.Current.Language != null) L10n.Language = Prefs.Current.Language;
        Theme.Apply();
        var secrets = new SecretStore();
        var state = new AppState(new ApiClient(secrets), new EncryptedStore(Path.Combine(Prefs.Folder, "drafts"), secrets),
            url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }),
            new AppUpdate(AppUpdate.ReleaseFeed, SettingsWindow.BuildNumber, AppUpdate.PublicKey));
        var shell = new Shell(state);
        Listen(name, app, shell);
        shell.Start();
        app.Run();
    }

    private static void RegisterScheme()
    {
        using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\solrito");
        scheme.SetValue("", "URL:Solrito");
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    // A running instance that does not take the message within five seconds is left alone.
    private static void Hand(string name, string message)
    {
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        try { pipe.Connect(5000); }
        catch (TimeoutException) { return; }
        using var writer = new StreamWriter(pipe);
        writer.Write(message);
    }

    // One message per connection, read to its end; a client that breaks off is skipped.
    private static async void Listen(string name, Application app, Shell shell)
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                string message = await reader.ReadToEndAsync().ConfigureAwait(false);
                _ = app.Dispatcher.BeginInvoke(() => shell.Received(message));
            }
            catch (IOException) { }
        }
    }

    public static void Log(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Prefs.Folder);
            File.AppendAllText(Path.Combine(Prefs.Folder, "Solrito.log"), $"{DateTimeOffset.Now:O} {error}{Environment.NewLine}");
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }
}
