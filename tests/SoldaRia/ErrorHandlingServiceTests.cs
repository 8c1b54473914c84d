/*
 * Checks ErrorHandlingService.ValidateAudioFile against files made in a temporary folder, one
 * rejection kind at a time: blank path, missing file, wrong extension, too small and too large.
 * xUnit builds a new instance for each test, so each test gets its own folder, and Dispose deletes
 * it recursively.
 */
using SoldaRia.Models;
using SoldaRia.Services;
using Xunit;

namespace CalsaVel.Tests.SoldaRia;

public sealed class ErrorHandlingServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("audiocheck").FullName;
    private readonly ErrorHandlingService _service = new();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// SetLength gives the file its size without writing content, so only the name and the length
    /// matter to the checks.
    /// </summary>
    private string MakeFile(string name, long size)
    {
        var path = Path.Combine(_folder, name);
        using var stream = File.Create(path);
        stream.SetLength(size);
        return path;
    }

    [Fact]
    public void ValidateAudioFileAcceptsSupportedFilesOfUsableSize()
    {
        Assert.Equal(ErrorType.None, _service.ValidateAudioFile(MakeFile("speech.wav", 4096)).ErrorType);
        // 1024 bytes is accepted while 1023 below gives FileTooShort, and the upper-case .FLAC
        // extension is accepted.
        Assert.Equal(ErrorType.None, _service.ValidateAudioFile(MakeFile("SPEECH.FLAC", 1024)).ErrorType);
    }

    [Fact]
    public void ValidateAudioFileRefusesEachKindOfUnusableFile()
    {
        var empty = _service.ValidateAudioFile(" ");
        Assert.Equal(ErrorType.FileNotFound, empty.ErrorType);

        var missing = _service.ValidateAudioFile(Path.Combine(_folder, "gone.wav"));
        Assert.Equal(ErrorType.FileNotFound, missing.ErrorType);
        Assert.Contains("gone.wav", missing.UserMessage);
        Assert.True(missing.CanRetry);

        var text = _service.ValidateAudioFile(MakeFile("notes.txt", 4096));
        Assert.Equal(ErrorType.UnsupportedFileFormat, text.ErrorType);
        Assert.False(text.CanRetry);

        Assert.Equal(ErrorType.FileTooShort, _service.ValidateAudioFile(MakeFile("short.mp3", 1023)).ErrorType);
        // A real file is checked even when its name looks like a test file's.
        Assert.Equal(ErrorType.UnsupportedFileFormat, _service.ValidateAudioFile(MakeFile("test-notes.txt", 4096)).ErrorType);
        // The limit is 100 × 1024 × 1024 = 104,857,600 bytes, and one byte more gives
        // FileTooLarge.
        Assert.Equal(ErrorType.FileTooLarge, _service.ValidateAudioFile(MakeFile("long.ogg", 100L * 1024 * 1024 + 1)).ErrorType);
    }
}
