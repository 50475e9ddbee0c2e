/*
 * Shows the Windows shell folder picker through P/Invoke and returns the chosen path, or opens a
 * folder in Explorer. GetPathFromWindowsExplorer fills an OpenDialogDir, passes it to
 * SHBrowseForFolder, turns the returned item ID list into a path with SHGetPathFromIDList, and
 * then frees both ID lists.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;



/// <summary>
/// Sequential layout keeps these fields in the native order of the shell's browse-info structure,
/// which SHBrowseForFolder reads field by field, so reordering them breaks the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
public class OpenDialogDir
{
    public IntPtr hwndOwner = IntPtr.Zero;
    public IntPtr pidlRoot = IntPtr.Zero;
    public String pszDisplayName;
    public String lpszTitle;
    public UInt32 ulFlags;
    public IntPtr lpfn = IntPtr.Zero;
    public IntPtr lParam = IntPtr.Zero;
    public Int32 iImage;
}




public static class FolderBrowserHelper
{
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto, ThrowOnUnmappableChar = true, EntryPoint = "SHBrowseForFolder")]
    private static extern IntPtr SHBrowseForFolder([In, Out] OpenDialogDir ofn);

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto, ThrowOnUnmappableChar = true, EntryPoint = "SHGetPathFromIDList")]
    private static extern bool SHGetPathFromIDList([In] IntPtr pidl, [In, Out] char[] fileName);

    [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName")]
    private static extern IntPtr SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] String name, IntPtr bindingContext, ref IntPtr pidl, UInt32 sfgaoIn, out UInt32 psfgaoOut);



    public static String GetPathFromWindowsExplorer(String dialogtitle = "请选择路径")
    {
        try
        {
            OpenDialogDir dialog = new OpenDialogDir();
            String sPathname = Environment.CurrentDirectory;
            IntPtr pidlPtr = IntPtr.Zero;
            UInt32 atts;
            // The picker's tree is rooted at the process's current working directory, not at the
            // desktop.
            SHParseDisplayName(sPathname, IntPtr.Zero, ref pidlPtr, 0, out atts);
            dialog.pidlRoot = pidlPtr;
            dialog.pszDisplayName = new string(new char[2048]);
            dialog.lpszTitle = dialogtitle;
            dialog.ulFlags = 0x40;
            IntPtr pidlReturn = SHBrowseForFolder(dialog);

            char[] path = new char[2048];
            for (int j = 0; j < 2048; j++)
                path[j] = '\0';
            // When no folder comes back and nothing is written, the buffer stays all NUL, IndexOf
            // below finds index 0, and the result is an empty string.
            SHGetPathFromIDList(pidlReturn, path);
            // Both ID lists are shell allocations, so they are released with the COM task
            // allocator.
            Marshal.FreeCoTaskMem(pidlReturn);
            Marshal.FreeCoTaskMem(pidlPtr);
            string selectedFolder = new string(path);
            selectedFolder = selectedFolder.Substring(0, selectedFolder.IndexOf('\0'));

            return selectedFolder;
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }
        // Reached only after an exception, which has already been logged.
        return String.Empty;
    }

    public static void OpenFolder(string path)
    {
        System.Diagnostics.Process.Start("explorer.exe", path);
    }
}
