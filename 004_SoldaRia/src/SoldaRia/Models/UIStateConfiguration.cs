namespace SoldaRia.Models;

/// <summary>
/// UI state configuration for showing/hiding UI elements based on operation state
/// Shared configuration used by both STT and TTS UI systems
/// </summary>
public class UIStateConfiguration
{
    // Progress UI - Controls ProgressBarContainer visibility and content
    public bool ShowProgressBar { get; set; }
    public int ProgressValue { get; set; }
    public bool ShowWarning { get; set; }
    public bool ShowWarningIcon { get; set; }
    public ErrorSeverity ErrorSeverity { get; set; }
    public bool ShowRetryAction { get; set; }

    // Process Status UI - Controls ProcessStatusContainer visibility and content
    public bool ShowProcessStatus { get; set; }
    public string FileText { get; set; } = string.Empty;
    public bool FileTextEnabled { get; set; } = true;
    public bool OpenButtonEnabled { get; set; } = true;
    public bool ProgressEnabled { get; set; } = true;

    // Command/Action Buttons
    public bool ResultEnabled { get; set; }
    public bool SaveButtonEnabled { get; set; }
    public bool AddWaveMarkerEnabled { get; set; }
    public bool ShowResultViewer { get; set; }
    public bool StartButtonEnabled { get; set; }
    public bool ShowStartButton { get; set; }
    public bool ShowCancelButton { get; set; }

    // Footer Buttons - Controls FooterPanel visibility and button states
    public bool ShowTranslateButton { get; set; }
    public bool TranslateButtonEnabled { get; set; }

    // Warning Area - Controls WarningArea visibility and content
    public string WarningText { get; set; } = string.Empty;

    // Operation Status
    public string ProcessStatusText { get; set; } = string.Empty;
    public bool ShowCloseButton { get; set; } = true;
}
