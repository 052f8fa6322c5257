using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.App.Services;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.Views;

public partial class ConfigurationView : UserControl
{
    /// <summary>
    /// Tracks each source that currently has a validation error, so the flag clears only after
    /// every input is valid again.
    /// </summary>
    private readonly HashSet<object> _invalidInputs = [];

    public ConfigurationView()
    {
        InitializeComponent();
    }

    private void ProbeLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Nothing opens while the view model is busy or is not a MainViewModel.
        if (DataContext is not MainViewModel viewModel || viewModel.IsBusy) return;
        try
        {
            // The profiles are cloned, so edits made in the library window do not change the view
            // model's list until the apply callback runs.
            var profiles = viewModel.CalibrationProfiles
                .Select(AnalysisRunner.Clone)
                .ToList();

            // ResinDrareDex owns the active calibration that the session view and exports read, while
            // the shared profile library can safely delete unused stored profiles. Include the
            // non-deletable in-memory calibration here without changing AnalysisSettings.Custom*.
            // This prevents the browser from replacing the active calibration with an older or
            // empty stored safety copy.
            var appliedCalibration = viewModel.Settings.CustomCalibration;
            if (appliedCalibration is not null)
            {
                // A stored profile with the same Id is removed first, so the library shows exactly
                // one entry for it, and that entry is the in-memory version.
                profiles.RemoveAll(profile => profile.Id == appliedCalibration.Id);
                profiles.Add(AnalysisRunner.Clone(appliedCalibration));
            }

            var window = new ProbeLibraryWindow(Window.GetWindow(this), "ResinDrareDex",
                profiles, viewModel.ProbeLibraryAcquisitions(), viewModel.ApplyProbeLibraryAsync, null, null, true);
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Failures are shown as a message box owned by the host window instead of propagating
            // out of the click handler.
            MessageBox.Show(Window.GetWindow(this), ex.Message,
                UiText.Language == "es"
                    ? "Biblioteca de sondas · revise este paso"
                    : "Probe library · review this step");
        }
    }

    private void InputValidation_Error(object sender, ValidationErrorEventArgs e)
    {
        // The source is a HashSet entry, so repeated Added events for one input count once, and
        // Removed for an untracked input has no effect.
        if (e.Action == ValidationErrorEventAction.Added)
            _invalidInputs.Add(e.OriginalSource);
        else if (e.OriginalSource is not DependencyObject source || !Validation.GetHasError(source))
            _invalidInputs.Remove(e.OriginalSource);
        if (DataContext is MainViewModel viewModel)
            viewModel.HasCalibrationInputErrors = _invalidInputs.Count > 0;
    }

}
