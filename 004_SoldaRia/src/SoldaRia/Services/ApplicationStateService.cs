using System;
using SoldaRia.Models;

namespace SoldaRia.Services;

/// <summary>
/// Manages UI state transitions of the application.
/// </summary>
public class ApplicationStateService
{
    /// <summary>
    /// Reusable configuration object to avoid per-call allocations in SetState.
    /// Safe for reuse: StateChanged handlers consume the config synchronously.
    /// </summary>
    private readonly UIStateConfiguration _reusableConfiguration = new();
    /// <summary>
    /// Current application state
    /// </summary>
    public ApplicationState CurrentState { get; private set; }

    /// <summary>
    /// Currently selected file name
    /// </summary>
    public string CurrentFileName { get; private set; } = Localization.UiText.Get("NoAudioFileSelected", "No Audio file selected");

    /// <summary>
    /// Current error information if in error state
    /// </summary>
    public ErrorInfo? CurrentError { get; private set; }

    /// <summary>
    /// Error handling service
    /// </summary>
    public ErrorHandlingService ErrorHandlingService { get; }

    /// <summary>
    /// Event fired when application state changes or UI needs updating
    /// </summary>
    public event Action<ApplicationState, UIStateConfiguration>? StateChanged;

    /// <summary>
    /// Initializes a new instance of ApplicationStateService
    /// </summary>
    public ApplicationStateService()
    {
        ErrorHandlingService = new ErrorHandlingService();
        ErrorHandlingService.UserErrorOccurred += OnUserErrorOccurred;
    }

    /// <summary>
    /// Sets the application state and fires the StateChanged event
    /// </summary>
    /// <param name="state">New application state</param>
    /// <param name="fileName">Optional file name to display</param>
    public void SetState(ApplicationState state, string? fileName = null)
    {
        // Clear error info when transitioning away from Error state
        if (state != ApplicationState.Error)
        {
            CurrentError = null;
        }

        CurrentState = state;
        
        if (!string.IsNullOrEmpty(fileName) && CurrentFileName != fileName)
        {
            CurrentFileName = fileName;
        }

        // Only compute UI configuration when a subscriber is listening
        if (StateChanged != null)
        {
            // Reuse pre-allocated object to avoid per-call allocations.
            PopulateUIConfigurationInto(state, _reusableConfiguration);
            StateChanged?.Invoke(state, _reusableConfiguration);
        }
    }

    /// <summary>
    /// Populates an existing UI configuration object based on the current application state.
    /// Zero-allocation path — resets all mutable properties before filling state-specific values.
    /// </summary>
    private void PopulateUIConfigurationInto(ApplicationState state, UIStateConfiguration config)
    {
        // Reset mutable properties to defaults
        config.FileText = CurrentFileName;
        config.FileTextEnabled = false;
        config.OpenButtonEnabled = true;
        config.ShowProgressBar = false;
        config.ProgressValue = 0;
        config.ProgressEnabled = true;
        config.ShowWarning = false;
        config.WarningText = string.Empty;
        config.ShowWarningIcon = false;
        config.ErrorSeverity = ErrorSeverity.Info;
        config.ShowRetryAction = false;
        config.ShowProcessStatus = false;
        config.ProcessStatusText = string.Empty;
        config.ResultEnabled = false;
        config.SaveButtonEnabled = false;
        config.AddWaveMarkerEnabled = false;
        config.ShowResultViewer = false;
        config.StartButtonEnabled = false;
        config.ShowStartButton = true;
        config.ShowCancelButton = false;
        config.ShowCloseButton = true;
        config.ShowTranslateButton = false;
        config.TranslateButtonEnabled = false;

        // Apply state-specific settings
        switch (state)
        {
            case ApplicationState.FileLoaded:
                config.FileTextEnabled = true;
                config.StartButtonEnabled = true;
                break;

            case ApplicationState.Processing:
                config.FileTextEnabled = false;
                config.OpenButtonEnabled = false;
                config.ShowProgressBar = true;
                config.ProgressValue = 50;
                config.ProgressEnabled = true;
                config.ShowCancelButton = true;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_Processing", "Processing...");
                config.ShowResultViewer = false;
                config.SaveButtonEnabled = false;
                config.AddWaveMarkerEnabled = false;
                config.ResultEnabled = false;
                config.ShowStartButton = false; // Start → Cancel during processing
                break;

            case ApplicationState.Translating:
                config.FileTextEnabled = false;
                config.OpenButtonEnabled = false;
                config.ShowProgressBar = true;
                config.ProgressValue = 75;
                config.ProgressEnabled = true;
                config.ShowCancelButton = true;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_TranslatingToEnglish", "Translating to English...");
                config.ShowResultViewer = true;
                config.ResultEnabled = true;
                break;

            case ApplicationState.Finished:
                config.FileTextEnabled = true;
                config.OpenButtonEnabled = true;
                config.ShowProgressBar = false;
                config.ShowCancelButton = false;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_Finished", "Finished");
                config.ShowResultViewer = true;
                config.SaveButtonEnabled = true;
                config.AddWaveMarkerEnabled = true;
                config.ResultEnabled = true;
                config.ShowStartButton = true; // Cancel → Start after processing finishes
                config.StartButtonEnabled = true;
                break;

            case ApplicationState.TranslationFinished:
                config.ShowProgressBar = false;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_TranslationFinished", "Translation finished");
                config.ShowResultViewer = true;
                config.SaveButtonEnabled = true;
                config.AddWaveMarkerEnabled = true;
                config.ResultEnabled = true;
                config.StartButtonEnabled = true;
                break;

            case ApplicationState.Error:
                config.FileTextEnabled = false;
                config.OpenButtonEnabled = true;
                config.StartButtonEnabled = CurrentError?.CanRetry ?? false;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_ErrorOccurred", "Error occurred");
                config.ShowResultViewer = false;
                config.SaveButtonEnabled = false;
                config.AddWaveMarkerEnabled = false;
                config.ResultEnabled = false;
                config.ShowWarning = true;
                config.WarningText = CurrentError?.UserMessage ?? Localization.UiText.Get("GenericErrorMessage", "An error occurred");
                config.ShowWarningIcon = CurrentError?.Severity != ErrorSeverity.Info;
                config.ErrorSeverity = CurrentError?.ErrorSeverity ?? ErrorSeverity.Error;
                config.ShowRetryAction = CurrentError?.CanRetry ?? false;
                break;

            case ApplicationState.ShowAll:
                // UI Modification state - shows everything for UI editing purposes
                config.FileTextEnabled = true;
                config.OpenButtonEnabled = true;
                config.ShowProgressBar = true;
                config.ProgressValue = 75;
                config.ProgressEnabled = true;
                config.ShowCancelButton = true;
                config.ShowProcessStatus = true;
                config.ProcessStatusText = Localization.UiText.Get("Status_ProcessingDemo", "Processing demonstration");
                config.ShowResultViewer = true;
                config.ShowTranslateButton = true;
                config.TranslateButtonEnabled = true;
                config.SaveButtonEnabled = true;
                config.AddWaveMarkerEnabled = true;
                config.ResultEnabled = true;
                config.ShowStartButton = true;
                config.ShowCloseButton = true;
                // Show example warning for UI demonstration
                config.ShowWarning = true;
                config.WarningText = Localization.UiText.Get("Status_AllUiDemo", "This is a demonstration of all UI elements");
                config.ShowWarningIcon = false;
                config.ErrorSeverity = ErrorSeverity.Info;
                config.StartButtonEnabled = true;
                break;

            case ApplicationState.Default:
            case ApplicationState.Ready:
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(state), state, $"Unknown application state");
        }

    }



    /// <summary>
    /// Sets the UI to error state with specific error information
    /// </summary>
    /// <param name="errorInfo">Error information to display</param>
    public void SetErrorState(ErrorInfo errorInfo)
    {
        CurrentError = errorInfo;
        CurrentState = ApplicationState.Error;

        // Fire state change event with error-specific configuration
        var configuration = CreateUIConfiguration(ApplicationState.Error);
        
        // Override configuration with error-specific settings
        configuration.WarningText = errorInfo.UserMessage;
        configuration.ShowWarning = true;
        configuration.ShowWarningIcon = errorInfo.Severity != ErrorSeverity.Info;
        configuration.ErrorSeverity = errorInfo.ErrorSeverity;
        configuration.ShowRetryAction = errorInfo.CanRetry;

        StateChanged?.Invoke(ApplicationState.Error, configuration);
    }

    /// <summary>
    /// Validates a file and sets appropriate state
    /// </summary>
    /// <param name="filePath">File path to validate</param>
    /// <returns>True if file is valid, false if error state was set</returns>
    public bool ValidateAndSetFileState(string filePath)
    {
        var validationError = ErrorHandlingService.ValidateAudioFile(filePath);
        
        if (validationError.ErrorType == ErrorType.None)
        {
            SetState(ApplicationState.FileLoaded, System.IO.Path.GetFileName(filePath));
            return true;
        }
        else
        {
            SetErrorState(validationError);
            return false;
        }
    }

    /// <summary>
    /// Handles an exception and sets appropriate error state
    /// </summary>
    /// <param name="exception">Exception that occurred</param>
    /// <param name="context">Context where the error occurred</param>
    /// <param name="filePath">File path being processed</param>
    public void HandleError(Exception exception, string context = "", string? filePath = null)
    {
        var errorInfo = ErrorHandlingService.HandleException(exception, context, filePath);
        SetErrorState(errorInfo);
    }

    /// <summary>
    /// Sets warning state for non-error conditions (e.g., different extension)
    /// </summary>
    /// <param name="warningMessage">Warning message to display</param>
    /// <param name="severity">Severity level</param>
    public void ShowWarning(string warningMessage, ErrorSeverity severity = ErrorSeverity.Warning)
    {
        var configuration = CreateUIConfiguration(CurrentState);
        configuration.WarningText = warningMessage;
        configuration.ShowWarning = true;
        configuration.ShowWarningIcon = severity != ErrorSeverity.Info;
        configuration.ErrorSeverity = severity;

        StateChanged?.Invoke(CurrentState, configuration);
    }

    /// <summary>
    /// Clears any warning state
    /// </summary>
    public void ClearWarning()
    {
        var configuration = CreateUIConfiguration(CurrentState);
        configuration.WarningText = string.Empty;
        configuration.ShowWarning = false;
        configuration.ShowWarningIcon = false;

        StateChanged?.Invoke(CurrentState, configuration);
    }

    /// <summary>
    /// Handles user-facing errors from the error handling service
    /// </summary>
    /// <param name="errorInfo">Error information</param>
    private void OnUserErrorOccurred(ErrorInfo errorInfo)
    {
        SetErrorState(errorInfo);
    }

    /// <summary>
    /// Creates UI configuration for a given state without firing the event.
    /// </summary>
    /// <param name="state">The state to create configuration for</param>
    /// <returns>UI configuration object (new allocation — safe to keep reference)</returns>
    private UIStateConfiguration CreateUIConfiguration(ApplicationState state)
    {
        var config = new UIStateConfiguration();
        PopulateUIConfigurationInto(state, config);
        return config;
    }
}
