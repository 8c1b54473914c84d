/*
 * Three one-way WPF value converters map a TextToSpeechState to panel visibility, button enabled
 * state or status text. Each one wraps the state in a new TextToSpeechUIState and reads the flag
 * or text that the binding's ConverterParameter selects. The parameter is matched after ToLower,
 * so "Progress" and "progress" both work. Unknown parameters and values that are not a state fall
 * back to Visible, true or a text, and every ConvertBack throws, so these converters only suit
 * bindings that never write back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SoldaRia.Models;

namespace SoldaRia.Utilities
{
    /// <summary>
    /// Converts TextToSpeechState to panel visibility values
    /// </summary>
    public class StateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If the value is not a TextToSpeechState or the parameter is not a string, the method
            // falls through to Visible. A panel with a missing or mistyped parameter therefore
            // stays shown.
            if (value is TextToSpeechState state && parameter is string panelName)
            {
                var uiState = new TextToSpeechUIState { CurrentState = state };
                
                // For example, ConverterParameter "Progress" becomes "progress" and gives Visible
                // only while ShowProgressPanel is true for the current state. Any other name also
                // gives Visible.
                return panelName.ToLower() switch
                {
                    "input" => uiState.ShowInputPanel ? Visibility.Visible : Visibility.Collapsed,
                    "voicesettings" => uiState.ShowVoiceSettingsPanel ? Visibility.Visible : Visibility.Collapsed,
                    "progress" => uiState.ShowProgressPanel ? Visibility.Visible : Visibility.Collapsed,
                    "result" => uiState.ShowResultPanel ? Visibility.Visible : Visibility.Collapsed,
                    "footer" => uiState.ShowFooterPanel ? Visibility.Visible : Visibility.Collapsed,
                    _ => Visibility.Visible
                };
            }
            
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts TextToSpeechState to button enabled states
    /// </summary>
    public class StateToEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TextToSpeechState state && parameter is string buttonName)
            {
                // Same pattern as the visibility converter. An unlisted button name or a value
                // that is not a state yields true, so those buttons stay enabled.
                var uiState = new TextToSpeechUIState { CurrentState = state };
                
                return buttonName.ToLower() switch
                {
                    "preview" => uiState.EnablePreviewButton,
                    "generate" => uiState.EnableGenerateButton,
                    "cancel" => uiState.EnableCancelButton,
                    _ => true
                };
            }
            
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts TextToSpeechState to status text
    /// </summary>
    public class StateToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TextToSpeechState state && parameter is string textType)
            {
                var uiState = new TextToSpeechUIState { CurrentState = state };
                
                // An unrecognised text type returns the enum member's name, while a value that is
                // not a state at all returns "Unknown".
                return textType.ToLower() switch
                {
                    "status" => uiState.StatusText,
                    "processstate" => uiState.ProcessStateText,
                    _ => state.ToString()
                };
            }
            
            return "Unknown";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
