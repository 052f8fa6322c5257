/*
 * Wraps a window's content in a panel with a status bar on top and tracks a list of running
 * operations started through Begin. Begin reuses or creates the single instance stored on the
 * window, adds an Operation and returns it as the handle; disposing that handle removes it.
 * Refresh runs on each change and every 250 ms, showing the newest operation's label with time
 * elapsed since the oldest, an optional detail line, and a cancel button tied to the newest
 * cancellable operation. It also disables the content while any operation asks for that and
 * restores the earlier enabled state afterwards; closing the window disposes the instance.
 */
using System.Windows.Automation;
using PelbeTor.Core;

namespace PelbeTor.App.Controls;

/// <summary>Estado visible y detenible para operaciones de ventana cuya duración depende de datos, red o cálculo.</summary>
public sealed class WindowActivity : IDisposable
{
    /// <summary>
    /// Per-window slot holding the instance, so For and Attach find it.
    /// </summary>
    private static readonly DependencyProperty InstanceProperty=DependencyProperty.RegisterAttached("Instance",typeof(WindowActivity),typeof(WindowActivity));
    private readonly Window _window;
    private readonly FrameworkElement _content;
    private readonly Border _bar;
    private readonly TextBlock _text;
    private readonly ProgressBar _progress;
    private readonly Button _cancel;
    private readonly DispatcherTimer _timer=new() { Interval=TimeSpan.FromMilliseconds(250) };
    private readonly List<Operation> _operations=[];
    private bool _disposed;
    private bool _disabledContent;
    private bool _previousEnabled;

    public bool Active => !_disposed && _operations.Count>0;
    public bool IndicatorVisible => _bar.Visibility==Visibility.Visible;
    public string DisplayText => _text.Text;
    public static WindowActivity? For(Window window)
        => (WindowActivity?)window.GetValue(InstanceProperty);
    public static bool IsBusy(Window window)
        => For(window)?.Active ?? false;
    /// <summary>
    /// The constructor registers itself on the window, so later calls reuse it.
    /// </summary>
    public static WindowActivity Attach(Window window)
        => For(window)??new WindowActivity(window);

    private WindowActivity(Window window)
    {
        _window=window;
        _content=window.Content as FrameworkElement ?? throw new InvalidOperationException("Missing window content");
        // Content is detached first because an element can have only one parent before it moves
        // into the root panel.
        window.Content=null;
        _text=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=12};
        _progress=new ProgressBar{Height=6,IsIndeterminate=true,Foreground=new SolidColorBrush(Color.FromRgb(18,155,143)),Margin=new Thickness(0,6,0,0)};
        _cancel=new Button{Padding=new Thickness(10,4,10,4),Margin=new Thickness(12,0,0,0)};
        _bar=new Border{Background=new SolidColorBrush(Color.FromRgb(232,245,244)),Padding=new Thickness(16,8,16,10),Visibility=Visibility.Collapsed};
        DockPanel.SetDock(_bar,Dock.Top);
        DockPanel root=new();
        root.Children.Add(_bar);
        // Added last, the content fills the space below the docked bar.
        root.Children.Add(_content);
        window.Content=root;
        DockPanel content=new();
        DockPanel.SetDock(_cancel,Dock.Right);
        content.Children.Add(_cancel);
        _cancel.SetResourceReference(FrameworkElement.StyleProperty,"SecondaryButton");
        StackPanel stack=new();
        stack.Children.Add(_text);
        stack.Children.Add(_progress);
        content.Children.Add(stack);
        _bar.Child=content;
        // Only the newest cancellable operation is cancelled; it stays listed, shown as
        // cancelling, until its handle is disposed.
        _cancel.Click+=(_,_)=>{if(_operations.LastOrDefault(o=>o.Cancel!=null) is {} operation){operation.CancelRequested=true;operation.Cancel!();Refresh();}};
        _timer.Tick+=Tick;
        window.Closed+=Closed;
        window.SetValue(InstanceProperty,this);
    }

    public static IDisposable Begin(Window window,string es,string en,Action? cancel=null,bool disableContent=false,Func<string>? detail=null)
    {
        WindowActivity activity=Attach(window);
        Operation operation=new(activity,es,en,cancel,disableContent,detail);
        activity._operations.Add(operation);
        activity.Refresh();activity._timer.Start();
        return operation;
    }
    private void Tick(object? sender,EventArgs e)=>Refresh();
    private void Closed(object? sender,EventArgs e)=>Dispose();
    private void Refresh()
    {
        if(_disposed)return;
        bool active=_operations.Count>0;
        _bar.Visibility=active?Visibility.Visible:Visibility.Collapsed;
        bool disable=_operations.Any(o=>o.DisableContent);
        // The prior enabled state is saved only on the first disabling, and SetCurrentValue leaves
        // any binding on IsEnabled in place.
        if(disable && !_disabledContent){_previousEnabled=_content.IsEnabled;_content.SetCurrentValue(UIElement.IsEnabledProperty,false);_disabledContent=true;}
        if(!disable && _disabledContent){_content.SetCurrentValue(UIElement.IsEnabledProperty,_previousEnabled);_disabledContent=false;}
        if(!active){_timer.Stop();_text.Text="";return;}
        bool es=UiText.Language=="es";
        // Label comes from the newest operation, time from the oldest: an oldest started 75 s ago
        // shows "01:15".
        Operation current=_operations[^1]; var elapsed=_operations[0].Clock.Elapsed;
        string label=es?current.Es:current.En;
        string details=current.Detail?.Invoke()??"";
        _text.Text=label+" · "+elapsed.ToString(@"mm\:ss")+(details.Length>0?"\n"+details:"");
        var cancelable=_operations.LastOrDefault(o=>o.Cancel!=null);
        _cancel.Visibility=cancelable==null?Visibility.Collapsed:Visibility.Visible;
        _cancel.IsEnabled=cancelable!=null && !cancelable.CancelRequested;
        _cancel.Content=cancelable!=null && cancelable.CancelRequested ? (es?"Cancelando…":"Cancelling…") : (es?"Cancelar":"Cancel");
        // Gives screen readers the current label for the progress bar.
        AutomationProperties.SetName(_progress,label);
    }
    private void End(Operation operation)
    {
        if(_disposed)return;
        _operations.Remove(operation);
        Refresh();
    }
    public void Dispose()
    {
        if(_disposed)return;
        // Clearing and refreshing before setting _disposed collapses the bar and re-enables
        // content while Refresh still runs.
        _operations.Clear();Refresh();
        _disposed=true;_timer.Stop();_timer.Tick-=Tick;_window.Closed-=Closed;_window.ClearValue(InstanceProperty);
    }

    private sealed class Operation:IDisposable
    {
        private readonly WindowActivity _owner;
        public readonly string Es,En;
        public readonly Action? Cancel;
        public readonly bool DisableContent;
        public readonly Func<string>? Detail;
        public readonly Stopwatch Clock;
        public bool CancelRequested;
        private bool _ended;
        public Operation(WindowActivity owner,string es,string en,Action? cancel,bool disable,Func<string>? detail)
        {_owner=owner;Es=es;En=en;Cancel=cancel;DisableContent=disable;Detail=detail;Clock=Stopwatch.StartNew();}
        /// <summary>
        /// Only the first Dispose removes the operation; later calls do nothing.
        /// </summary>
        public void Dispose(){if(_ended)return;_ended=true;_owner.End(this);}
    }
}
