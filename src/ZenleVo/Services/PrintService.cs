/*
 * Sends raw bytes to a named Windows printer through the spooler API. SendBytesToPrinter opens the
 * printer, starts a RAW document and one page, writes from an unmanaged copy of the bytes, and
 * closes each stage in reverse order. The string and base64 variants only turn their input into
 * bytes first. The result is the WritePrinter outcome, or false when an earlier stage fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenleVo.Services
{
    public static class PrintService
    {
        // Windows Spooler Win32 API signatures
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint StartDocPrinter(IntPtr hPrinter, uint level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, uint dwCount, out uint dwWritten);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string? pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string? pDataType;
        }

        public static bool SendBytesToPrinter(string szPrinterName, byte[] pBytes)
        {
            IntPtr hPrinter = IntPtr.Zero;
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;

            di.pDocName = "torrirex.example Adisyon Siparis";
            // RAW hands the bytes to the device unchanged, without driver rendering.
            di.pDataType = "RAW";

            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                // StartDocPrinter returns the job id, or 0 on failure; level 1 matches the
                // DOCINFOA layout.
                if (StartDocPrinter(hPrinter, 1, di) != 0)
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // WritePrinter takes a pointer, so the array is copied into CoTaskMem and
                        // freed right after the write.
                        IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(pBytes.Length);
                        Marshal.Copy(pBytes, 0, pUnmanagedBytes, pBytes.Length);

                        // The written-byte count is discarded, so success depends only on the
                        // return value.
                        bSuccess = WritePrinter(hPrinter, pUnmanagedBytes, (uint)pBytes.Length, out _);

                        Marshal.FreeCoTaskMem(pUnmanagedBytes);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }

            return bSuccess;
        }

        public static bool SendStringToPrinter(string szPrinterName, string szString, string encodingName = "utf-8")
        {
            Encoding encoding;
            try
            {
                encoding = Encoding.GetEncoding(encodingName);
            }
            catch
            {
                // Unknown encoding names fall back to UTF-8 instead of failing.
                encoding = Encoding.UTF8;
            }
            byte[] pBytes = encoding.GetBytes(szString);
            return SendBytesToPrinter(szPrinterName, pBytes);
        }

        public static bool SendBase64ToPrinter(string szPrinterName, string base64Data)
        {
            try
            {
                byte[] pBytes = Convert.FromBase64String(base64Data);
                return SendBytesToPrinter(szPrinterName, pBytes);
            }
            catch (Exception)
            {
                // Invalid base64 returns false, the same result as a spooler failure.
                return false;
            }
        }
    }
}
