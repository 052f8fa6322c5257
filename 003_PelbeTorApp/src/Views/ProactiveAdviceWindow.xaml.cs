/*
 * Binds the window to an advisor view model and keeps a disposable activity open while the model's
 * IsRunning is true. The activity starts when the window loads or IsRunning changes, and ends on
 * close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.ViewModels;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;

namespace PelbeTor.App.Views;

public partial class ProactiveAdviceWindow : Window
{
    public ProactiveAdviceWindow(ProactiveAdvisorViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        IDisposable? activity = null;
        void UpdateActivity()
        {
            if (model.IsRunning)
            {
                // ??= keeps one activity even if IsRunning is reported true repeatedly; Status is
                // passed as a callback rather than a copied value.
                activity ??= Controls.WindowActivity.Begin(this,
                    "Beatrix está revisando el contexto", "Beatrix is reviewing the context",
                    null, false, () => model.Status);
            }
            else
            {
                activity?.Dispose();
                activity = null;
            }
        }
        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProactiveAdvisorViewModel.IsRunning)) UpdateActivity();
        }
        model.PropertyChanged += OnChanged;
        // Covers a model already running before load, when no change event fires.
        Loaded += (_, _) => UpdateActivity();
        // Unsubscribing stops a longer-lived model from calling into the closed window.
        Closed += (_, _) => { model.PropertyChanged -= OnChanged; activity?.Dispose(); };
    }
}
