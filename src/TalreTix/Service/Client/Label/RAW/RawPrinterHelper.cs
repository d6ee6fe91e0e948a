/*
 * Sends a string as one raw print job. The text is encoded to UTF-8 once, then sent one of two
 * ways. Off Windows, the bytes are piped to the CUPS lp command with the raw option, and success
 * is its exit code 0. On Windows, the winspool API runs open, start document, start page, write,
 * end page, end document and close on one handle. Success there means every byte was written.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TalreTix.Service.Client.Label.RAW
{
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Field order must match the Win32 DOC_INFO_1 structure that level 1 of StartDocPrinter
        /// expects. The Unicode charset marshals the strings as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string DocName;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// Send the text as one raw job to the printer; true when the spooler took it
        /// </summary>
        public static bool SendStringToPrinter(string printerName, string text)
        {
            // Counts below are in bytes, not characters, so "€" takes three bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (!OperatingSystem.IsWindows())
            {
                // CUPS: lp legge il lavoro dallo standard input
                var startInfo = new ProcessStartInfo("lp") { RedirectStandardInput = true };
                // ArgumentList passes each item as a single argument without quoting, so a printer
                // name with spaces stays one argument.
                foreach (var arg in new[] { "-d", printerName, "-o", "raw" })
                {
                    startInfo.ArgumentList.Add(arg);
                }
                using (Process lp = Process.Start(startInfo))
                {
                    lp.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    // Closing stdin ends lp's input; without it lp keeps waiting and WaitForExit
                    // never returns.
                    lp.StandardInput.Close();
                    lp.WaitForExit();
                    return lp.ExitCode == 0;
                }
            }

            // An unknown printer name fails here, before any handle exists, so there is nothing to
            // close.
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
            {
                return false;
            }
            bool ok = false;
            // OutputFile stays null so the job goes to the printer, and the RAW data type has the
            // spooler pass the bytes through unchanged.
            if (StartDocPrinter(printer, 1, new DocInfo { DocName = "RAW", DataType = "RAW" }))
            {
                if (StartPagePrinter(printer))
                {
                    // A partial write counts as failure even when WritePrinter returns true.
                    ok = WritePrinter(printer, bytes, bytes.Length, out int written) && written == bytes.Length;
                    // Each End or Close call runs only when its matching Start or Open succeeded,
                    // whatever the write's outcome. Their return values are ignored, so the result
                    // reflects only the write.
                    EndPagePrinter(printer);
                }
                EndDocPrinter(printer);
            }
            ClosePrinter(printer);
            return ok;
        }
    }
}
