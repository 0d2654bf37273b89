/*
 * Declares the Win32 print spooler calls and structures the service uses to open printers, read
 * and change their state, list jobs and send raw bytes, plus the driver back-channel library that
 * printer replies are read from. The structs are marshalled by layout, so their field order and
 * types must match the native definitions exactly. Every winspool import sets SetLastError, so
 * after a false return Marshal.GetLastWin32Error gives the reason; the back-channel imports do not
 * set it.
 */
using System;
using System.Runtime.InteropServices;

namespace PrinterStatusService
{
    /// <summary>
    /// Declarations of the print spooler (winspool.drv, ANSI entry points) and of the printer
    /// driver's back-channel library, which hands on the status bytes the printer reports.
    /// </summary>
    public class DllWrapper
    {
        /// <summary>
        /// Bit of PRINTER_INFO_2.Attributes; while it is set the spooler holds the printer's jobs
        /// as if it were offline, and it is changed by writing the record back with SetPrinter at
        /// level 2.
        /// </summary>
        public const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;
        /// <summary>
        /// SetPrinter Command that deletes every job queued on the printer; it is used with Level 0
        /// and no info buffer.
        /// </summary>
        public const int PRINTER_CONTROL_PURGE = 3;

        /// <summary>
        /// Passed by reference to OpenPrinter; either pointer may be zero to keep the printer's
        /// defaults, and DesiredAccess is the access mask the returned handle gets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// Level 2 printer record: the string fields are ANSI pointers in native memory and become
        /// managed strings when the record is marshalled, while pDevMode and pSecurityDescriptor
        /// stay raw pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// SetPort level 3 record: it reports a port status to the spooler either as a predefined
        /// code in dwStatus or, when that is zero, as the free text in pszStatus, with dwSeverity
        /// choosing error, warning or information.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PORT_INFO_3
        {
            public uint dwStatus;
            public string pszStatus;
            public uint dwSeverity;
        }

        /// <summary>
        /// A class rather than a struct, so LPStruct marshalling hands StartDocPrinter a pointer to
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The handle must be released with ClosePrinter once the caller is done with it.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// When cbBuf is too small the call fails and pcbNeeded gives the size needed, so callers
        /// usually call once with size zero, allocate that many bytes, then call again.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool GetPrinter(IntPtr hPrinter, int Level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SetPrinter(IntPtr hPrinter, int Level, IntPtr pPrinter, int Command);

        [DllImport("winspool.drv", EntryPoint = "SetPortA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SetPort(string pName, string pPortName, int dwLevel, IntPtr pPortInfo);

        /// <summary>
        /// Uses the same buffer-size pattern as GetPrinter; pcReturned is the number of job records
        /// written.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool EnumJobs(IntPtr hPrinter, int FirstJob, int NoJobs, int Level, IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

        /// <summary>
        /// A raw job runs StartDocPrinter, StartPagePrinter, WritePrinter as often as needed,
        /// EndPagePrinter and EndDocPrinter, all on one open handle.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Same entry point, taking a managed array instead of a pointer to unmanaged memory.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        // Back-channel of the printer driver: the bytes the printer sends back, per printer.
        [DllImport("PrinterRawData", CharSet = CharSet.Ansi)]
        public static extern void InitRawData();

        [DllImport("PrinterRawData", CharSet = CharSet.Ansi)]
        public static extern void ClearRawData();

        [DllImport("PrinterRawData", CharSet = CharSet.Ansi)]
        public static extern bool ReadRawData(string printer, IntPtr buffer, ref int size);

        [DllImport("PrinterRawData", CharSet = CharSet.Ansi)]
        public static extern void ReadCancel(string printer);
    }
}
