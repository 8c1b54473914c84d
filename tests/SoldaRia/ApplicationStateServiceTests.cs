/*
 * Drives ApplicationStateService through its states and errors and records a snapshot of the
 * controls sent with each StateChanged event. It then checks which buttons, panels and texts each
 * step enables. The recorder is attached before the first call, so each list index matches one
 * SetState call in order.
 */
using SoldaRia.Models;
using SoldaRia.Services;
using Xunit;

namespace CalsaVel.Tests.SoldaRia;

public class ApplicationStateServiceTests
{
    /// <summary>
    /// Copies every flag out of the controls at event time, so each record keeps the values as they
    /// were when that event fired.
    /// </summary>
    private sealed record Seen(ApplicationState State, string FileText, bool Start, bool ShowStart, bool Cancel,
        bool Open, bool Progress, int ProgressValue, bool Result, bool Save, bool Markers, bool Warning, string WarningText);

    private static List<Seen> Record(ApplicationStateService service)
    {
        var seen = new List<Seen>();
        service.StateChanged += (state, c) => seen.Add(new Seen(state, c.FileText, c.StartButtonEnabled, c.ShowStartButton,
            c.ShowCancelButton, c.OpenButtonEnabled, c.ShowProgressBar, c.ProgressValue, c.ShowResultViewer,
            c.SaveButtonEnabled, c.AddWaveMarkerEnabled, c.ShowWarning, c.WarningText));
        return seen;
    }

    [Fact]
    public void EachStateGivesTheControlsItsStepAllows()
    {
        var service = new ApplicationStateService();
        var seen = Record(service);

        service.SetState(ApplicationState.FileLoaded, "talk.wav");
        service.SetState(ApplicationState.Processing);
        service.SetState(ApplicationState.Finished);
        service.SetState(ApplicationState.Default);

        var loaded = seen[0];
        Assert.Equal("talk.wav", loaded.FileText);
        Assert.True(loaded.Start && loaded.Open && !loaded.Cancel && !loaded.Save);

        var processing = seen[1];
        // Processing is set without a file name, yet the text from FileLoaded is still shown.
        Assert.Equal("talk.wav", processing.FileText);
        Assert.True(processing.Cancel && processing.Progress && !processing.ShowStart && !processing.Open);
        Assert.Equal(50, processing.ProgressValue);

        var finished = seen[2];
        Assert.True(finished.Result && finished.Save && finished.Markers && finished.Start && !finished.Cancel && !finished.Progress);

        var reset = seen[3];
        // Returning to Default switches the start, result, save, marker and warning controls back
        // off.
        Assert.False(reset.Start || reset.Result || reset.Save || reset.Markers || reset.Warning);
        Assert.Equal(ApplicationState.Default, service.CurrentState);
    }

    [Fact]
    public void ErrorsShowTheirMessageAndAllowRetryOnlyWhenTheErrorSaysSo()
    {
        var service = new ApplicationStateService();
        var seen = Record(service);

        service.SetErrorState(new ErrorInfo { UserMessage = "broken", CanRetry = false, Severity = ErrorSeverity.Error });
        var error = seen.Last();
        Assert.Equal(ApplicationState.Error, error.State);
        Assert.True(error.Warning && error.Open && !error.Start && !error.Result);
        Assert.Equal("broken", error.WarningText);

        var missing = Path.Combine(Path.GetTempPath(), $"absent_{Guid.NewGuid():N}.wav");
        Assert.False(service.ValidateAndSetFileState(missing));
        Assert.Equal(ApplicationState.Error, service.CurrentState);
        Assert.Equal(ErrorType.FileNotFound, service.CurrentError.ErrorType);
        // The first error had CanRetry false and left Start disabled; this missing-file error is
        // expected to enable Start.
        Assert.True(seen.Last().Start);

        // Leaving Error for Ready clears CurrentError and hides the warning.
        service.SetState(ApplicationState.Ready);
        Assert.Null(service.CurrentError);
        Assert.False(seen.Last().Warning);
    }
}
