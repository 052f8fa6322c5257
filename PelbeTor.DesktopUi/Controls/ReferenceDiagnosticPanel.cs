namespace PelbeTor.DesktopUi;

/// <summary>Signed diagnostic chart of the reference decay; ReferenceAssistantWindow.xaml places it by this name.</summary>
public partial class ReferenceDiagnosticPanel : System.Windows.Controls.UserControl
{
}
