/*
 * Keeps a live help panel in step with the main view model. Host property, spectrum, result,
 * acquisition-list and language events all feed one debounced Refresh(false), while a slower timer
 * calls Refresh(true) every two seconds when the window is visible. Host and static-event
 * subscriptions are made on Loaded and removed on Closed, so the host stops reaching a closed
 * window. The view model's RegionBusy flag drives a window activity indicator, which is opened
 * once and disposed when the flag clears.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.App.Controls;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.Views;

public partial class LiveHelpWindow
{
    /// <summary>
    /// The window borrows this view model: it subscribes to it on Loaded and unsubscribes on
    /// Closed.
    /// </summary>
    private readonly MainViewModel _host;
    /// <summary>
    /// Each host event restarts this timer, so a burst of events within 250 ms yields one
    /// Refresh(false) after the last one.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Fires every two seconds and calls Refresh(true), skipped while the window is hidden.
    /// </summary>
    private readonly DispatcherTimer _settingsTimer;
    /// <summary>
    /// Non-null only while RegionBusy is true, and disposed when that flag clears or the window
    /// closes.
    /// </summary>
    private IDisposable? _activity;
    public LiveHelpViewModel ViewModel { get; }
    public Action? OpenLocalAssistant { get; init; }

    private void OpenAi_Click(object sender, RoutedEventArgs e) => OpenLocalAssistant?.Invoke();

    private void OpenTutorialVideos_Click(object sender, RoutedEventArgs e) =>
        new TutorialVideosWindow("resin", this).ShowDialog();

    private void OpenEnglishGuide_Click(object sender, RoutedEventArgs e) =>
        ViewModel.OpenArticle("resin-manual-en");

    private void OpenImpurities_Click(object sender, RoutedEventArgs e)
    {
        // The acquisition may be null, and the catalogue then opens with no nucleus or solvent
        // passed in.
        var local = _host.CreateRegionSnapshot().Acquisition;
        new ImpurityCatalogueWindow(local?.ObservedNucleus, local?.Solvent) { Owner = this }.Show();
    }

    public LiveHelpWindow(MainViewModel host)
    {
        _host = host;
        ViewModel = new LiveHelpViewModel(host.CreateScientificHelpContext, host.SaveHelpComputeProfile,
            host.Navigate, host.HelpComputeProfile, host.CreateRegionSnapshot);
        InitializeComponent();
        DataContext = ViewModel;
        StructuralRegionPlot.Title = ViewModel.RegionPlotTitle;
        ViewModel.PropertyChanged += ActivityChanged;
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(250) };
        _refreshTimer.Tick += RefreshTick;
        _settingsTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _settingsTimer.Tick += SettingsTick;
        Loaded += (_, _) =>
        {
            _host.PropertyChanged += HostChanged;
            _host.SpectrumUpdated += SpectrumChanged;
            _host.ResultsUpdated += ContextChanged;
            _host.Experiments.CollectionChanged += AcquisitionsChanged;
            UiText.LanguageChanged += ContextChanged;
            // The first refresh runs at once instead of waiting for the debounce delay.
            ViewModel.Refresh(false);
            _settingsTimer.Start();
        };
        Closed += (_, _) =>
        {
            ViewModel.PropertyChanged -= ActivityChanged;
            ViewModel.ClearRegions();
            _activity?.Dispose();
            _activity = null;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshTick;
            _settingsTimer.Stop();
            _settingsTimer.Tick -= SettingsTick;
            _host.PropertyChanged -= HostChanged;
            _host.SpectrumUpdated -= SpectrumChanged;
            _host.ResultsUpdated -= ContextChanged;
            _host.Experiments.CollectionChanged -= AcquisitionsChanged;
            UiText.LanguageChanged -= ContextChanged;
        };
    }

    private void ActivityChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The plot's title is a plain property, not bindable, so it follows the view model here.
        if (e.PropertyName == nameof(LiveHelpViewModel.RegionPlotTitle)) StructuralRegionPlot.Title = ViewModel.RegionPlotTitle;
        if (e.PropertyName != nameof(LiveHelpViewModel.RegionBusy)) return;
        if (ViewModel.RegionBusy)
        {
            // The ??= keeps a single indicator if RegionBusy is reported true more than once.
            _activity ??= WindowActivity.Begin(this,
                "Buscando regiones y contrastando fuentes…", "Finding regions and checking sources…");
        }
        else
        {
            _activity?.Dispose();
            _activity = null;
        }
    }

    private void HostChanged(object? sender, PropertyChangedEventArgs e) => ScheduleRefresh();
    private void SpectrumChanged(object? sender, EventArgs e)
    {
        // Regions from the previous spectrum are cleared at once instead of after the debounce
        // delay.
        ViewModel.ClearRegions();
        ScheduleRefresh();
    }
    private void ContextChanged(object? sender, EventArgs e) => ScheduleRefresh();
    private void AcquisitionsChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScheduleRefresh();
    private void ScheduleRefresh()
    {
        // Stop followed by Start resets the interval, so events at 0, 100 and 200 ms give one tick
        // near 450 ms.
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }
    private void RefreshTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once. It runs again only when another event
        // reschedules it.
        _refreshTimer.Stop();
        ViewModel.Refresh(false);
    }
    private void SettingsTick(object? sender, EventArgs e)
    { if (IsVisible) ViewModel.Refresh(true); }
}
