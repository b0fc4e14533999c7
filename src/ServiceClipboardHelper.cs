/*
 * Reads one JSON request from standard input, performs a single clipboard operation and reports
 * the outcome through the exit code and standard output. "copy-origin" prints whether the
 * clipboard owner is the Windows Explorer executable with shell ID list data present, "read"
 * prints the file drop list as a JSON array, and "write-files" or "write-image" place validated
 * paths, plus a bitmap for the latter, on the clipboard. Exit code 0 means success, 2 rejected
 * input and 1 a clipboard failure after retries or an unexpected exception.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class ServiceClipboardHelper
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    /// <summary>
    /// Windows Forms clipboard calls require a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        try
        {
            // UTF-8 without a byte order mark, so non-ASCII paths round-trip and the output has no
            // leading BOM.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            var input = new StringBuilder();
            var buffer = new char[4096];
            int n;
            while ((n = Console.In.Read(buffer, 0, buffer.Length)) > 0)
            {
                input.Append(buffer, 0, n);
                // The cap is checked after each chunk, so up to 4095 characters past 1,048,576 may
                // be read before exit code 2.
                if (input.Length > 1024 * 1024) return 2;
            }
            var json = new JavaScriptSerializer();
            Request request;
            try { request = json.Deserialize<Request>(input.ToString()); } catch { return 2; }
            if (request == null) return 2;
            if (request.operation == "copy-origin")
            {
                // The sequence number is read again when the result is built, so a clipboard
                // change during the owner check turns the result false.
                uint seq = GetClipboardSequenceNumber(), pid;
                GetWindowThreadProcessId(GetClipboardOwner(), out pid);
                var explorer = false;
                // If there is no owner (pid 0) or the process cannot be opened, explorer stays
                // false.
                try { using (var p = System.Diagnostics.Process.GetProcessById((int)pid)) explorer = string.Equals(p.MainModule.FileName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), StringComparison.OrdinalIgnoreCase); } catch { }
                var available = Clipboard.ContainsData("Shell IDList Array");
                Console.Write(json.Serialize(new { explorerOwner = explorer && available && seq == GetClipboardSequenceNumber(), sequence = seq }));
                return 0;
            }
            if (request.operation == "read")
            {
                // Five attempts 40 ms apart, because another process may hold the clipboard open.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try { Console.Write(json.Serialize(Clipboard.GetFileDropList().Cast<string>().ToArray())); return 0; }
                    catch (Exception e) { Error(e); Thread.Sleep(40); }
                }
                return 1;
            }
            if (request.operation != "write-files" && request.operation != "write-image") return 2;
            var paths = request.paths;
            // A single empty, relative or nonexistent path rejects the whole request.
            if (paths == null || paths.Length == 0 || paths.Length > 64 ||
                paths.Any(p => string.IsNullOrEmpty(p) || !Path.IsPathRooted(p) || (!File.Exists(p) && !Directory.Exists(p)))) return 2;
            if (request.operation == "write-image" && paths.Length != 1) return 2;
            // The bitmap is loaded once before the retries and disposed after them; for
            // "write-files" it is null.
            using (var image = request.operation == "write-image" ? new Bitmap(paths[0]) : null)
            {
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        var collection = new StringCollection();
                        collection.AddRange(paths);
                        var data = new DataObject();
                        data.SetFileDropList(collection);
                        data.SetData("Kadesh.ReceivedClipboard.v1", false, new MemoryStream(Encoding.ASCII.GetBytes("kadesh-remote-v1")));
                        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 1, 0, 0, 0 }));
                        if (image != null) data.SetImage(image);
                        // Passing true keeps the data on the clipboard after this process exits.
                        Clipboard.SetDataObject(data, true);
                        // The read-back check is order-sensitive and case-insensitive; on a
                        // mismatch it retries after 200 ms.
                        string[] observed = Clipboard.GetFileDropList().Cast<string>().ToArray();
                        if (observed.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase) && (image == null || Clipboard.ContainsImage())) return 0;
                    }
                    catch (Exception e) { Error(e); }
                    Thread.Sleep(200);
                }
            }
            return 1;
        }
        catch (Exception e)
        {
            Error(e);
            return 1;
        }
    }

    private static void Error(Exception ex)
    {
        // The HRESULT is printed as eight hex digits, for example -2147221040 becomes 0x800401D0.
        Console.Error.WriteLine("KADESH_CLIPBOARD_HRESULT=0x" + ex.HResult.ToString("X8"));
    }

    /// <summary>
    /// JavaScriptSerializer fills these public fields by name from the matching JSON keys.
    /// </summary>
    public sealed class Request { public string operation; public string[] paths; }
}
