// STAND-IN (stubs/): the client of the product's licensing and sign-in service, which is not rebuilt
// here. It always refuses: AuthorizeAsync gives null and Current stays null, so App.cs shuts down as
// its own code says and nothing passes the access check.
using System.Windows;

namespace PelbeTor.DesktopUi;

public sealed class DesktopAccessHost
{
    // No instance is ever made: a granted session is exactly what this stand-in cannot give.
    private DesktopAccessHost() { }

    /// <summary>The signed-in session; always null here.</summary>
    public static DesktopAccessHost? Current { get; private set; }

    /// <summary>Asks the access service for a session; the stand-in refuses every request.</summary>
    public static Task<DesktopAccessHost?> AuthorizeAsync(string product, string application, string version)
        => Task.FromResult<DesktopAccessHost?>(null);

    public void Attach(Window main, Func<Window, Task<bool>> saveForRecovery)
        => throw new InvalidOperationException("No access session exists in this build.");

    public void ShowSupport()
        => throw new InvalidOperationException("No access session exists in this build.");
}
