using System;
using System.IO;

/// <summary>
/// Does the game's part for saving and opening a share's 2D-code PNG: it hands the bytes of a PNG
/// file to the save dialog, then asks the open dialog for one, and prints each outcome.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- PNG_FILE");
            return 2;
        }
        PartyShareFilePicker.SavePng(
            File.ReadAllBytes(args[0]),
            (saved, pathOrReason) => Console.WriteLine(saved ? $"Saved: {pathOrReason}" : $"Not saved: {pathOrReason}"));
        // The Windows dialogs report through the callbacks and do not use the receiver object name.
        PartyShareFilePicker.OpenPng(
            null,
            pngBytes => Console.WriteLine($"Opened: {pngBytes.Length} bytes"),
            reason => Console.WriteLine($"Not opened: {reason}"));
        return 0;
    }
}
