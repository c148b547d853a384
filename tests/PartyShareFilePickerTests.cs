using System;
using Xunit;

public class PartyShareFilePickerTests
{
    [Fact]
    public void SavePngReportsAnEmptyImageBeforeAnyDialog()
    {
        foreach (byte[] pngBytes in new[] { null, Array.Empty<byte>() })
        {
            bool? saved = null;
            string message = null;
            PartyShareFilePicker.SavePng(pngBytes, (success, result) =>
            {
                saved = success;
                message = result;
            });
            Assert.False(saved);
            Assert.Equal("2D code image is empty.", message);
        }
    }
}
