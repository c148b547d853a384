using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// The Windows dialogs are the native stand-ins in stubs/Windows, whose user picks the path in
/// FILE_DIALOG_PATH. The tests of one class run one at a time, so they can share that variable.
/// </summary>
public class PartyShareFilePickerTests : IDisposable
{
    private const int MaximumPngSize = 16 * 1024 * 1024;

    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly byte[] pngBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    public void Dispose()
    {
        unsetenv("FILE_DIALOG_PATH");
        Directory.Delete(directory, true);
    }

    [Fact]
    public void SavePngReportsAnEmptyImageBeforeAnyDialog()
    {
        Assert.Equal((false, "2D code image is empty."), Save(null));
        Assert.Equal((false, "2D code image is empty."), Save(Array.Empty<byte>()));
    }

    [Fact]
    public void SavePngWritesThePickedFileAndOpenPngReadsItBack()
    {
        string path = Path.Combine(directory, "share.png");
        setenv("FILE_DIALOG_PATH", path, 1);

        Assert.Equal((true, path), Save(pngBytes));
        Assert.Equal(pngBytes, File.ReadAllBytes(path));
        Assert.Equal(pngBytes, Open().opened);
    }

    [Fact]
    public void CancelledDialogsAreReported()
    {
        unsetenv("FILE_DIALOG_PATH");
        Assert.Equal((false, "Save was cancelled."), Save(pngBytes));
        Assert.Equal((null, "Open was cancelled."), Open());
    }

    [Fact]
    public void OpenPngRefusesFilesOverSixteenMebibytes()
    {
        string path = Path.Combine(directory, "large.png");
        setenv("FILE_DIALOG_PATH", path, 1);
        using (FileStream file = File.Create(path))
        {
            file.SetLength(MaximumPngSize);
        }
        Assert.Equal(MaximumPngSize, Open().opened.Length);

        using (FileStream file = File.OpenWrite(path))
        {
            file.SetLength(MaximumPngSize + 1);
        }
        Assert.Equal((null, "2D code image is too large."), Open());
    }

    [Fact]
    public void FailingDialogsReportTheirErrorCode()
    {
        // The dialogs' buffer holds 32768 characters with the terminating null, so this path
        // does not fit and the dialog fails with FNERR_BUFFERTOOSMALL.
        setenv("FILE_DIALOG_PATH", new string('a', 32768), 1);
        const string message = "Windows file dialog failed. Error code: 0x00003003";

        Assert.Equal((false, message), Save(pngBytes));
        Assert.Equal((null, message), Open());
    }

    private static (bool saved, string result) Save(byte[] bytes)
    {
        (bool, string) outcome = default;
        PartyShareFilePicker.SavePng(bytes, (saved, result) => outcome = (saved, result));
        return outcome;
    }

    private static (byte[] opened, string failure) Open()
    {
        (byte[], string) outcome = default;
        PartyShareFilePicker.OpenPng(null, bytes => outcome = (bytes, null), failure => outcome = (null, failure));
        return outcome;
    }

    // Environment.SetEnvironmentVariable does not reach native code on Linux, so libc sets the
    // variable that the dialogs read.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
