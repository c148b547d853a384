/*
 * Holds a versioned party-share payload of six slots, each with an ally id, optional stats, three
 * skill ids and other ids, and moves PNG bytes of a 2D code image to and from disk through Windows
 * common file dialogs. SavePng and OpenPng call the nested dialog class. It fills an OPENFILENAME
 * struct with unmanaged UTF-16 buffers, calls comdlg32, reads the chosen path back and frees those
 * buffers in finally. Results reach callers through callbacks, and a cancel reports through the
 * same failure path as an error. Debug logging is kept only in editor and development builds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

#region Outbound (sharing)

[Serializable]
public sealed class PartyShareData
{
    public int formatVersion = 1;
    /// <summary>
    /// Only the length is set here. The six elements start null until something assigns them.
    /// </summary>
    public PartyShareSlotData[] slots = new PartyShareSlotData[6];
}

[Serializable]
public sealed class PartyShareSlotData
{
    public bool occupied;
    public string allyId = "";

    public bool hasStats;
    public int hp;
    public int meleePower;
    public int meleeDefense;
    public int rangedPower;
    public int rangedDefense;
    public int speed;

    /// <summary>
    /// The three entries start null, unlike the other string fields, which default to "".
    /// </summary>
    public string[] skillIds = new string[3];
    public string supportSkillId = "";
    public string traitId = "";
    public string equipmentId = "";
    public string formId = "";
}

#endregion

#region Native file dialogs

public static class PartyShareFilePicker
{
    /// <summary>
    /// Runs synchronously and calls back exactly once. It passes (true, path) on success and
    /// (false, message) on empty input, cancel or any exception. An empty image is rejected before
    /// any dialog opens.
    /// </summary>
    public static void SavePng(
        byte[] pngBytes,
        Action<bool, string> completed,
        string fileName = "party-share.png")
    {
        if (pngBytes == null || pngBytes.Length == 0)
        {
            completed?.Invoke(false, "2D code image is empty.");
            return;
        }
        try
        {
            string path = PartyShareWindowsFileDialog.SavePng(fileName);
            if (string.IsNullOrEmpty(path))
            {
                completed?.Invoke(false, "Save was cancelled.");
                return;
            }
            File.WriteAllBytes(path, pngBytes);
            completed?.Invoke(true, path);
        }
        catch (Exception exception)
        {
            Debug.LogError($"PartyShareFilePicker.SavePng failed: {exception}");
            completed?.Invoke(false, exception.Message);
        }
    }

    /// <summary>
    /// Calls back once, either completed with the file bytes or failed with a message. Dialog
    /// errors raised by ThrowIfDialogFailed end up in the catch block as well.
    /// </summary>
    public static void OpenPng(
        string receiverObjectName,
        Action<byte[]> completed,
        Action<string> failed)
    {
        try
        {
            string path = PartyShareWindowsFileDialog.OpenPng();
            if (string.IsNullOrEmpty(path))
            {
                failed?.Invoke("Open was cancelled.");
                return;
            }
            // 16 * 1024 * 1024 = 16,777,216 bytes. Larger files are refused before ReadAllBytes
            // loads them.
            if (new FileInfo(path).Length > 16 * 1024 * 1024)
            {
                failed?.Invoke("2D code image is too large.");
                return;
            }
            completed?.Invoke(File.ReadAllBytes(path));
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"PartyShareFilePicker.OpenPng failed: {exception.Message}");
            failed?.Invoke(exception.Message);
        }
    }

    private static class PartyShareWindowsFileDialog
    {
        private const int OfnExplorer = 0x00080000;
        private const int OfnFileMustExist = 0x00001000;
        private const int OfnPathMustExist = 0x00000800;
        private const int OfnOverwritePrompt = 0x00000002;

        public static string OpenPng()
        {
            // The filter is a list of description/pattern pairs separated by NUL characters and
            // ended by a double NUL, as the Win32 filter format requires.
            OpenFileName fileName = CreateFileName(
                "Select party share PNG",
                "PNG files\0*.png\0All files\0*.*\0\0",
                OfnFileMustExist | OfnPathMustExist | OfnExplorer);
            try
            {
                if (NativeGetOpenFileName(ref fileName))
                {
                    // The dialog writes the selected path into the file buffer as NUL-terminated
                    // UTF-16, and PtrToStringUni reads up to that terminator.
                    return Marshal.PtrToStringUni(fileName.file);
                }
                // A false return means either cancel or error. Only a nonzero extended error
                // throws, so a cancel returns null.
                ThrowIfDialogFailed();
                return null;
            }
            finally
            {
                // Runs even when ThrowIfDialogFailed throws, so the unmanaged buffers are released
                // on every path.
                FreeFileName(ref fileName);
            }
        }

        public static string SavePng(string defaultFileName)
        {
            OpenFileName fileName = CreateFileName(
                "Save party share PNG",
                "PNG files\0*.png\0All files\0*.*\0\0",
                OfnPathMustExist | OfnOverwritePrompt | OfnExplorer);
            try
            {
                // Seeds the buffer with only the name part so the dialog opens prefilled.
                // Path.GetFileName drops any directory from the default.
                WriteFileBuffer(fileName.file, Path.GetFileName(defaultFileName));
                if (NativeGetSaveFileName(ref fileName))
                {
                    return Marshal.PtrToStringUni(fileName.file);
                }
                ThrowIfDialogFailed();
                return null;
            }
            finally
            {
                FreeFileName(ref fileName);
            }
        }

        private static OpenFileName CreateFileName(string title, string filter, int flags)
        {
            // maxFile and maxFileTitle count characters and match the buffers allocated below at
            // two bytes per character. defExt makes the dialog append .png when the user types no
            // extension.
            return new OpenFileName
            {
                structSize = Marshal.SizeOf(typeof(OpenFileName)),
                owner = GetForegroundWindow(),
                filter = Marshal.StringToHGlobalUni(filter),
                title = Marshal.StringToHGlobalUni(title),
                initialDir = Marshal.StringToHGlobalUni(Application.persistentDataPath),
                flags = flags,
                defExt = Marshal.StringToHGlobalUni("png"),
                file = AllocateZeroedBuffer(32768),
                fileTitle = AllocateZeroedBuffer(256),
                maxFile = 32768,
                maxFileTitle = 256
            };
        }

        private static void WriteFileBuffer(IntPtr buffer, string value)
        {
            // Encoding.Unicode is UTF-16LE. For example, "party-share.png" is 15 characters plus
            // the NUL, which gives 32 bytes.
            byte[] bytes = Encoding.Unicode.GetBytes(value + "\0");
            // Caps the copy at the buffer's 65,536 bytes, which is 32768 characters × 2.
            Marshal.Copy(bytes, 0, buffer, Math.Min(bytes.Length, 32768 * 2));
        }

        private static IntPtr AllocateZeroedBuffer(int characterCount)
        {
            // AllocHGlobal does not clear memory, so the next line overwrites it with zeros. The
            // dialog then sees an empty, terminated string.
            IntPtr buffer = Marshal.AllocHGlobal(characterCount * 2);
            Marshal.Copy(new byte[characterCount * 2], 0, buffer, characterCount * 2);
            return buffer;
        }

        /// <summary>
        /// Releases the six allocations made in CreateFileName. owner is a window handle obtained
        /// from user32, not memory allocated here, so it is not freed.
        /// </summary>
        private static void FreeFileName(ref OpenFileName fileName)
        {
            FreePointer(fileName.filter);
            FreePointer(fileName.title);
            FreePointer(fileName.initialDir);
            FreePointer(fileName.defExt);
            FreePointer(fileName.file);
            FreePointer(fileName.fileTitle);
        }

        private static void FreePointer(IntPtr pointer)
        {
            // Skipping IntPtr.Zero lets this run on fields that were never allocated.
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        private static void ThrowIfDialogFailed()
        {
            // An extended error of 0 after a false dialog return means the user cancelled.
            int error = CommDlgExtendedError();
            if (error != 0)
            {
                throw new InvalidOperationException($"Windows file dialog failed. Error code: 0x{error:X8}");
            }
        }

        /// <summary>
        /// Field order follows the Win32 OPENFILENAMEW layout under default sequential struct
        /// layout. structSize is taken from Marshal.SizeOf of this struct, so reordering or
        /// removing fields breaks the native call.
        /// </summary>
        private struct OpenFileName
        {
            public int structSize;
            public IntPtr owner;
            public IntPtr instance;
            public IntPtr filter;
            public IntPtr customFilter;
            public int maxCustFilter;
            public int filterIndex;
            public IntPtr file;
            public int maxFile;
            public IntPtr fileTitle;
            public int maxFileTitle;
            public IntPtr initialDir;
            public IntPtr title;
            public int flags;
            public short fileOffset;
            public short fileExtension;
            public IntPtr defExt;
            public IntPtr custData;
            public IntPtr hook;
            public IntPtr templateName;
            public IntPtr reservedPtr;
            public int reserved;
            public int flagsEx;
        }

        /// <summary>
        /// Uses the wide-character entry points because every string buffer here is UTF-16.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", ExactSpelling = true, SetLastError = true)]
        private static extern bool NativeGetOpenFileName(ref OpenFileName fileName);

        [System.Runtime.InteropServices.DllImport("comdlg32.dll", EntryPoint = "GetSaveFileNameW", ExactSpelling = true, SetLastError = true)]
        private static extern bool NativeGetSaveFileName(ref OpenFileName fileName);

        [System.Runtime.InteropServices.DllImport("comdlg32.dll")]
        private static extern int CommDlgExtendedError();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
    }
}

internal static class PartyShareDebugLog
{
    /// <summary>
    /// Calls are removed at compile time unless UNITY_EDITOR or DEVELOPMENT_BUILD is defined. In
    /// other builds the argument is not evaluated at all.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    internal static void Log(object message)
    {
        Debug.Log(message);
    }
}

#endregion
