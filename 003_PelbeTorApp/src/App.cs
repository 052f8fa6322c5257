/*
 * Starts the WPF application by applying the saved theme, falling back to light if preferences
 * can't be read, and installing localization. It then awaits desktop access authorization and
 * creates and shows the main window only if authorization returns an access object; otherwise it
 * shuts down. The constructor registers error handling, whose notices ShowError turns into
 * localized message boxes, and disposes the handler on exit.
 */
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App;

public partial class App
{
    readonly ApplicationErrorHandling? _errors;

   protected override async void OnStartup(StartupEventArgs e)
    {
        ResinTheme.Install(this);
        try
        {
            // Only these four exception types fall back to the light theme; any other exception
            // from loading preferences propagates.
            ResinTheme.Apply(new ApplicationPreferencesStore().Load().DisplayTheme == "dark");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            ResinTheme.Apply(false);
        }
        DesktopUiLocalization.Install(this, "resinatonce");
        base.OnStartup(e);
        // Keeps the app running while authorization is awaited and no window exists; switched to
        // main-window closing once the window is assigned.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var access = await DesktopAccessHost.AuthorizeAsync(
            "resinatonce", "ResinDrareDex",
            typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.48.0");
        if (access is null) { Shutdown(); return; }
        var main = new MainWindow(); MainWindow = main; ShutdownMode = ShutdownMode.OnMainWindowClose;
        access.Attach(main, main.SaveForAccessRecoveryAsync); main.Show();
    }
    public App()
    {
        ApplicationBranding.Register();
        _errors = new ApplicationErrorHandling(this, ShowError, null);
        Exit += (_, _) => _errors.Dispose();
    }
    static void ShowError(AppErrorNotice notice, bool fatal)
    {
        // Spanish text is used only when the language is exactly "es"; any other value gets
        // English.
        string text = UiText.Language == "es"
            ? fatal
                ? "Un error inesperado impide continuar con seguridad. La aplicación se cerrará. Los cambios no guardados pueden perderse; no se sobrescribirá el proyecto desde este estado."
                : "No se pudo completar la operación. Revise el estado antes de continuar."
            : fatal
                ? "An unexpected error prevents safe continuation. The application will close. Unsaved changes may be lost; the project will not be overwritten from this state."
                : "The operation could not be completed. Review its state before continuing.";
        MessageBox.Show(text + "\n\n" + UiText.TranslateDisplay(notice.Message) + "\n\n" + LogMessage(notice.LogPath),
            "ResinDrareDex", MessageBoxButton.OK, fatal ? MessageBoxImage.Error : MessageBoxImage.Warning);
    }
    /// <summary>
    /// A null path gets a localized note instead of a log location.
    /// </summary>
    static string LogMessage(string? path) => path is null
        ? (UiText.Language == "es" ? "No se pudo escribir el registro de error." : "The error log could not be written.")
        : "Log: " + path;
}
