using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace PrinterStatusService
{
    /// <summary>
    /// Static helpers over the Windows spooler and raw device I/O. Open calls request 0x000F000C
    /// (PRINTER_ALL_ACCESS), which needs administrative rights; the installer runs the service as
    /// LocalSystem.
    /// </summary>
    public static class PrinterData
    {
        // プリンターステータス取得
        public static DllWrapper.PRINTER_INFO_2 GetPrinterInfo(string printerName)
        {
            // A failed open throws a Win32Exception that carries the spooler's error code.
            // CheckPrinterOnline, GetPortName and GetStatus_Driver catch it and treat it as no
            // data.
            IntPtr hPrinter;
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;
            // ステータスを取得するプリンターを開く
            if (!DllWrapper.OpenPrinter(printerName, out hPrinter, ref defaults))
            {
                // プリンターを開くのに失敗
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Starts at zero so that the finally block frees memory only if the allocation was
            // reached. A throw before AllocHGlobal leaves nothing to free.
            IntPtr pPrinterInfo = IntPtr.Zero;

            try
            {
                // GetPrinter with no buffer is expected to fail and only report the byte count
                // needed for the level 2 record plus the strings it points to. For that reason its
                // return value is not checked.
                int needSize;

                // バッファサイズ取得のため1回目
                DllWrapper.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out needSize);
                // A size of zero means the spooler reported nothing to read, so the level 2 query
                // cannot go on.
                if (needSize <= 0)
                {
                    // バッファが足りないため中断
                    throw new Exception("失敗しました。");
                }

                // プリンター情報取得のメモリ割当て
                pPrinterInfo = Marshal.AllocHGlobal(needSize);

                // 2回目で本当に必要なデータを取得
                if (!DllWrapper.GetPrinter(hPrinter, 2, pPrinterInfo, needSize, out needSize))
                {
                    // 取得に失敗したため中断
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The result is built before the finally block closes the handle and frees the
                // buffer.
                DllWrapper.PRINTER_INFO_2 printerInfo =
                    (DllWrapper.PRINTER_INFO_2)Marshal.PtrToStructure(pPrinterInfo,
                    typeof(DllWrapper.PRINTER_INFO_2));
                return printerInfo;
            }
            finally
            {
                // プリンターを閉じる
                DllWrapper.ClosePrinter(hPrinter);
                if (pPrinterInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pPrinterInfo);
                    pPrinterInfo = IntPtr.Zero;
                }
            }
        }


        /// <summary>
        /// Maps a spooler status word onto the port status. In single-status mode only the
        /// highest-priority bit is kept. The order user intervention, paper jam, door open, paper
        /// out, output bin full, paper problem gives port codes 8, 2, 7, 3, 4, 5.
        /// </summary>
        public static bool SetPrinterInfo(string printerName,int Status)
        {
            // The spooler writes below do not feed into flag. The return value tells only which
            // path ran, not whether a write worked.
            bool flag = false;
            int type=0;

            // A null printer name changes nothing and reports false.
            if (printerName == null) return false;

            if ( Status != 0)
            {
                // Worked example: a word with both the PAPER and COVER bits set gives type 2 here,
                // because the PAPER test comes before the COVER test. A word with only NEAREND set
                // gives type 5.
                if (global.proc_MultiStatusFlag == false)
                {
                    // If none of the listed bits is set, type stays 0 but severity 2 is still
                    // written.
                    if ((Status & (int)global.STATUS.OTHER_ERROR) != 0) type = 8;
                    else if ((Status & (int)global.STATUS.PAPER) != 0) type = 2;
                    else if ((Status & (int)global.STATUS.COVER) != 0) type = 7;
                    else if ((Status & (int)global.STATUS.ROLLSENS) != 0) type = 3;
                    else if ((Status & (int)global.STATUS.DRAWWAIT) != 0) type = 4;
                    else if ((Status & (int)global.STATUS.NEAREND) != 0) type = 5;
                    SetStatus(GetPortName(printerName), 2, (uint)type);
                }
                else
                {
                    // Multi-status mode pushes the whole word to the spooler instead. Only this
                    // path returns true.
                    SetMultiStatus(printerName, Status);
                    flag = true;
                }
            }
            else
            {
                // Zero clears both places: the port gets severity 0 and code 0, and the spooler
                // status is set to 0.
                SetStatus(GetPortName(printerName), 0, 0);
                SetMultiStatus(printerName, Status);
            }
            return (flag);
        }

        // オンラインかどうか
        public static bool CheckPrinterOnline(string printer)
        {
            // Any failure to read the printer, such as an unknown name or an access error, counts
            // as offline.
            try
            {
                // Only the work-offline attribute is tested. Device conditions such as paper out
                // or an error status in printerInfo.Status still count as online.
                DllWrapper.PRINTER_INFO_2 printerInfo = GetPrinterInfo(printer);

                if ((printerInfo.Attributes & DllWrapper.PRINTER_ATTRIBUTE_WORK_OFFLINE) == 
                    DllWrapper.PRINTER_ATTRIBUTE_WORK_OFFLINE)
                {
                    return (false);
                }
                else
                {
                    return (true);
                }
            }
            catch
            {
            }
            return (false);
        }

        // ポート名取得
        public static string GetPortName(string printer)
        {
            string port;
            try
            {
                // Null on any failure, so callers must allow for a null port name.
                DllWrapper.PRINTER_INFO_2 printerInfo = GetPrinterInfo(printer);
                port = printerInfo.pPortName;
            }
            catch
            {
                return (null);
            }
            return (port);
        }

        // ステータス取得（ドライバから）
        public static bool GetStatus_Driver(string printer, ref UInt32 type)
        {
            // Reset first so that a false return always leaves type at 0.
            type = 0;
            try
            {
                DllWrapper.PRINTER_INFO_2 printerInfo = GetPrinterInfo(printer);

                // The spooler's own status is used only while the printer is not marked "work
                // offline". Otherwise 0x80 (PRINTER_STATUS_OFFLINE) is reported.
                if ((printerInfo.Attributes & DllWrapper.PRINTER_ATTRIBUTE_WORK_OFFLINE) !=
                    DllWrapper.PRINTER_ATTRIBUTE_WORK_OFFLINE)
                {
                    // The spooler's raw status word is passed through as it is, without being
                    // mapped onto global.STATUS bits.
                    type = printerInfo.Status;
                }
                else
                {
                    type = (uint)global.STATUS.WAIT;
                }
            }
            catch
            {
                return false;
            }
            // True means only that the printer could be queried, not that it is free of errors.
            // Callers must test type.
            return true;
        }

        // SD/PD/SK1
        public static bool GetStatus_SK1(string name, bool act, ref UInt32 type, ref int trayful)
        {
            // Reads at most 4 status bytes from the device through the spooler. ReadRawData
            // returns the byte count it actually read in needSize, and only that many bytes are
            // copied out.
            int needSize;
            bool flag;
            byte[] data = new byte[4];

            needSize = data.Length;
            IntPtr data_ptr = Marshal.AllocHGlobal(needSize);
            flag = DllWrapper.ReadRawData(name, data_ptr, ref needSize);
            Marshal.Copy(data_ptr, data, 0, needSize);
            // The unmanaged buffer is freed right after the copy, so all decoding below works on
            // the managed array alone.
            Marshal.FreeHGlobal(data_ptr);
            data_ptr = IntPtr.Zero;

            // A short or failed read must not be decoded, because the later index checks assume
            // all 4 bytes.
            if (flag == false || needSize != 4)
            {
                return false;
            }

            // type is cleared only after a good read. On a failed or short read, the caller's
            // previous value is left untouched and false is returned.
            type = 0;

            // Single mode: the if/else chain is a priority list and the first matching bit wins.
            if (global.proc_MultiStatusFlag == false)
            {
                // This bit reports the printer as printing and skips every error check below.
                if ((data[2] & 0x40) != 0)
                {
                    type = 0x00000400;
                    return true;
                }
                if ((data[2] & 0x80) != 0)
                {
                    // Blocks this poll for one second when the bit is set, then decodes the same
                    // bytes.
                    Thread.Sleep(1000);
                }
                // Worked example: bytes {0x20, 0x00, 0x00, 0x02}. Byte 1 and byte 3 bits 0x04,
                // 0x08 and 0x01 do not match, but byte 0 bit 0x20 does, so the result is COVER.
                // The drawer test is never reached and trayful stays as it was.
                if ((data[1] & 0x28) != 0) // ローラーユニットの異常検知
                {
                    type = (uint)global.STATUS.OTHER_ERROR;
                }
                else if ((data[3] & 0x04) != 0)
                {
                    type = (uint)global.STATUS.PAPER;
                }
                else if ((data[3] & 0x08) != 0)
                {
                    type = (uint)global.STATUS.PAPER;
                }
                else if ((data[3] & 0x01) != 0)
                {
                    type = (uint)global.STATUS.PAPER;
                }
                else if ((data[0] & 0x20) != 0)
                {
                    type = (uint)global.STATUS.COVER;
                }
                else if ((data[2] & 0x03) != 0)
                {
                    type = (uint)global.STATUS.ROLLSENS;
                }
                else if ((data[3] & 0x02) != 0)
                {
                    type = (uint)global.STATUS.DRAWWAIT;
                    // Set to 3 only when it is still 0, so a value set by an earlier poll is not
                    // overwritten.
                    if (global.proc_LongStatusFlag && trayful == 0)
                        trayful = 3;
                }
                else if ((data[2] & 0x0C) != 0)
                {
                    type = (uint)global.STATUS.NEAREND;
                }
                else if (((data[1] & 0x40) != 0) && ((data[0] & 0x08) != 0))  // リボンくるくる
                {
                    // act=true 印字中(アクティブ),false 印字完了(アイドル)
                    if (act == true)
                    {
                        // This case is reached only when both ribbon bits are set and no earlier
                        // test matched. An active printer is then reported as user intervention
                        // and an idle one as door open.
                        type = (uint)global.STATUS.OTHER_ERROR;
                    }
                    else
                    {
                        type = (uint)global.STATUS.COVER;
                    }
                }
            }
            else
            {
                // Multi mode: errors are ORed together. Only the first two checks assign, and type
                // is still 0 at that point.
                if ((data[2] & 0x40) != 0)
                {
                    type = 0x00000400;
                    return true;
                }
                if ((data[2] & 0x80) != 0)
                {
                    Thread.Sleep(1000);
                }
                // The first three tests still form an else-if chain, so a roller unit error hides
                // byte 3 bits 0x04 and 0x08. From byte 3 bit 0x01 on, every test adds its own bit.
                // With the bytes {0x20, 0x00, 0x00, 0x02}, this mode gives COVER | DRAWWAIT and
                // may set trayful to 3.
                if ((data[1] & 0x28) != 0) // ローラーユニットの異常検知
                {
                    type = (uint)global.STATUS.OTHER_ERROR;
                }
                else if ((data[3] & 0x04) != 0)
                {
                    type = (uint)global.STATUS.PAPER;
                }
                else if ((data[3] & 0x08) != 0)
                {
                    type = (uint)global.STATUS.PAPER;
                }
                if ((data[3] & 0x01) != 0)
                {
                    type |= (uint)global.STATUS.PAPER;
                }
                if ((data[0] & 0x20) != 0)
                {
                    type |= (uint)global.STATUS.COVER;
                }
                if ((data[2] & 0x03) != 0)
                {
                    type |= (uint)global.STATUS.ROLLSENS;
                }
                if ((data[3] & 0x02) != 0)
                {
                    type |= (uint)global.STATUS.DRAWWAIT;
                    if (global.proc_LongStatusFlag && trayful == 0)
                        trayful = 3;
                }
                if ((data[2] & 0x0C) != 0)
                {
                    type |= (uint)global.STATUS.NEAREND;
                }
                if (((data[1] & 0x40) != 0) && ((data[0] & 0x08) != 0))  // リボンくるくる
                {
                    // act=true 印字中(アクティブ),false 印字完了(アイドル)
                    if (act == true)
                    {
                        // While active, the ribbon condition adds user intervention only if no
                        // paper problem, door open, jam or paper out is already set.
                        if ((type & (uint)global.STATUS.NEAREND) == 0 && (type & (uint)global.STATUS.COVER) == 0 && (type & (uint)global.STATUS.PAPER) == 0 && (type & (uint)global.STATUS.ROLLSENS) == 0)
                            type |= (uint)global.STATUS.OTHER_ERROR;
                    }
                    else
                    {
                        // While idle it adds door open unless paper problem, jam or paper out is
                        // set. An existing door-open bit makes the OR a no-op.
                        if ((type & (uint)global.STATUS.NEAREND) == 0 && (type & (uint)global.STATUS.PAPER) == 0 && (type & (uint)global.STATUS.ROLLSENS) == 0)
                            type |= (uint)global.STATUS.COVER;
                    }
                }
            }
            // Every path past the size check returns true, even when no bit matched and type is 0.
            return true;
        }

        // AL58
        public static bool GetStatus_AL58(string name, ref UInt32 type)
        {
            // Uses the same read pattern as GetStatus_SK1, with an 8-byte reply. Only bytes 3 and
            // 4 are decoded, and any other reply length returns false with type untouched.
            int needSize;
            bool flag;
            byte[] data = new byte[8];

            needSize = data.Length;
            IntPtr data_ptr = Marshal.AllocHGlobal(needSize);
            flag = DllWrapper.ReadRawData(name, data_ptr, ref needSize);
            Marshal.Copy(data_ptr, data, 0, needSize);
            Marshal.FreeHGlobal(data_ptr);
            data_ptr = IntPtr.Zero;

            if (flag == false || needSize != 8)
            {
                return false;
            }

            // Cleared only after a full 8-byte read, like the other decoders.
            type = 0;

            // In single mode byte 4 is read only when byte 3 is below 0x31. For example, byte 3 =
            // 0x32 with byte 4 = 0x31 gives 0x10 alone.
            if (global.proc_MultiStatusFlag == false)
            {
                if (data[3] == 0x31)
                {
                    type = (uint)global.STATUS.NEAREND;
                }
                else if (data[3] == 0x32)
                {
                    type = (uint)global.STATUS.ROLLSENS;
                }
                else if (data[3] == 0x33)
                {
                    type = (uint)global.STATUS.COVER;
                }
                else if (data[3] > 0x33)
                {
                    type = (uint)global.STATUS.OTHER_ERROR;
                }
                else if (data[4] == 0x31)
                {
                    type = (uint)global.STATUS.NOT_AVAILABLE;
                }
            }
            else
            {
                // Byte 3 holds one value, so at most one of these four bits is set. Byte 4 can
                // still add NOT_AVAILABLE.
                if (data[3] == 0x31)
                {
                    // Worked example: byte 3 = 0x31 and byte 4 = 0x31 give NEAREND | NOT_AVAILABLE
                    // here, while single mode gives NEAREND alone.
                    type |= (uint)global.STATUS.NEAREND;
                }
                if (data[3] == 0x32)
                {
                    type |= (uint)global.STATUS.ROLLSENS;
                }
                if (data[3] == 0x33)
                {
                    type |= (uint)global.STATUS.COVER;
                }
                if (data[3] > 0x33)
                {
                    type |= (uint)global.STATUS.OTHER_ERROR;
                }
                if (data[4] == 0x31)
                {
                    type |= (uint)global.STATUS.NOT_AVAILABLE;
                }
            }

            return true;
        }

        // uTP
        public static bool GetStatus_uTP(string name, ref UInt32 type)
        {
            // Reads one status byte with the same allocate, read, copy and free sequence as the
            // other decoders.
            int needSize;
            bool flag;
            byte[] data = new byte[1];

            needSize = data.Length;
            IntPtr data_ptr = Marshal.AllocHGlobal(needSize);
            flag = DllWrapper.ReadRawData(name, data_ptr, ref needSize);
            Marshal.Copy(data_ptr, data, 0, needSize);
            Marshal.FreeHGlobal(data_ptr);
            data_ptr = IntPtr.Zero;

            if (flag == false || needSize != 1)
            {
                return false;
            }

            type = 0;

            if (global.proc_MultiStatusFlag == false)
            {
                // Bits 0x08 and 0x04 share one result and take precedence. For example, 0x03 gives
                // ROLLSENS in single mode and ROLLSENS | COVER in multi mode, while 0x04 or 0x0C
                // gives OTHER_ERROR in both.
                if ((data[0] & (0x08 | 0x04)) != 0)
                {
                    type = (uint)global.STATUS.OTHER_ERROR;
                }
                else if ((data[0] & 0x01) != 0)
                {
                    type = (uint)global.STATUS.ROLLSENS;
                }
                else if ((data[0] & 0x02) != 0)
                {
                    type = (uint)global.STATUS.COVER;
                }
            }
            else
            {
                if ((data[0] & (0x08 | 0x04)) != 0)
                {
                    type |= (uint)global.STATUS.OTHER_ERROR;
                }
                if ((data[0] & 0x01) != 0)
                {
                    type |= (uint)global.STATUS.ROLLSENS;
                }
                if ((data[0] & 0x02) != 0)
                {
                    type |= (uint)global.STATUS.COVER;
                }
            }
            return true;
        }

        // マルチステータスセット
        public static void SetMultiStatus(string printer, int status)
        {
            IntPtr hPrinter;
            // Level 0 with command 4 (PRINTER_CONTROL_SET_STATUS) takes the status value itself in
            // the pointer argument. That is why the int is wrapped in an IntPtr instead of being
            // marshalled into memory.
            IntPtr pStatus = new IntPtr(status);
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;
            // ステータスを設定するプリンターを開く
            DllWrapper.OpenPrinter(printer, out hPrinter, ref defaults);
            DllWrapper.SetPrinter(hPrinter, 0, pStatus, 4);
            // プリンターを閉じる
            DllWrapper.ClosePrinter(hPrinter);
        }

        // プリンターステータスセット
        public static int SetStatus(string port, UInt32 status ,UInt32 type)
        {
            // Returns 0 when SetPort succeeds and otherwise the Win32 error code. The null server
            // name passed below targets the local spooler.
            bool boolRes;
            int lastError = 0;
            IntPtr lpPortInfo = IntPtr.Zero;
            DllWrapper.PORT_INFO_3 portInfo = new DllWrapper.PORT_INFO_3();

            portInfo.dwSeverity = status;
            // dwSeverity and dwStatus are passed through exactly as the caller gives them.
            // SetPrinterInfo uses 0 with 0 to clear the port and 2 with a code from its table to
            // set it.
            portInfo.dwStatus = type;
            // A null text makes the spooler show the standard message for dwStatus.
            portInfo.pszStatus = null;
            // The struct is marshalled into freshly allocated memory, so StructureToPtr is told
            // there is no old content to release.
            lpPortInfo = Marshal.AllocHGlobal(Marshal.SizeOf(portInfo));
            Marshal.StructureToPtr(portInfo, lpPortInfo, false);

            boolRes = DllWrapper.SetPort(null, port, 3, lpPortInfo);
            if (boolRes == false) lastError = Marshal.GetLastWin32Error();

            // メモリー開放
            Marshal.DestroyStructure(lpPortInfo, typeof(DllWrapper.PORT_INFO_3));
            // DestroyStructure above releases anything the marshaller allocated for the struct's
            // reference fields before the block itself is freed.
            Marshal.FreeHGlobal(lpPortInfo);
            lpPortInfo = IntPtr.Zero;

            return lastError;
        }

        // プリンターステータスセット
        public static bool SetStatusPrinter(string printer, int status)
        {
            // Thin entry point that returns SetPrinterInfo's flag unchanged.
            bool flag = SetPrinterInfo(printer, status);

            return (flag);
        }


        // 印刷ジョブ数取得
        public static int GetPrinterJobs(string printer)
        {
            // Counts queued jobs with the same size-then-fetch pattern as GetPrinterInfo. First
            // job 0 and a count of 0x7F mean at most 127 jobs are enumerated, so a longer queue
            // still reports 127.
            IntPtr hPrinter;
            int first = 0;
            int last = 0x7F;
            int needSize;
            int cntReturned;
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;

            DllWrapper.OpenPrinter(printer, out hPrinter, ref defaults);

            // バッファサイズを取得
            DllWrapper.EnumJobs(hPrinter, first, last, 1, IntPtr.Zero, 0,
                out needSize, out cntReturned);

            // JOB情報取得のメモリ割当て
            IntPtr pJobs = Marshal.AllocHGlobal(needSize);

            // 本当に必要なデータを取得
            DllWrapper.EnumJobs(hPrinter, first, last, 1, pJobs, needSize,
                out needSize, out cntReturned);
            // メモリを解放する
            Marshal.FreeHGlobal(pJobs);
            // Only cntReturned is needed, so the level 1 job records are freed without being read.
            pJobs = IntPtr.Zero;

            DllWrapper.ClosePrinter(hPrinter);

            return cntReturned;// 残りのJOB数
        }


        // 文字列print
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            // Wraps the bytes in one spooler document in this order: open, StartDocPrinter,
            // StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, ClosePrinter. Each
            // End call runs only if its matching Start succeeded, and the handle is closed
            // whenever the open worked. The name is Unicode-normalized before the open.
            Int32 dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DllWrapper.DOCINFOA di = new DllWrapper.DOCINFOA();
            // Success is WritePrinter's result alone. The written count in dwWritten is not
            // compared with dwCount.
            bool bSuccess = false;
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;

            di.pDocName = "                  ";
            // The RAW data type makes the spooler pass the bytes to the port without driver
            // rendering, so device command sequences reach the printer unchanged.
            di.pDataType = "RAW";

            // プリンタの起動
            if (DllWrapper.OpenPrinter((szPrinterName).Normalize(), out hPrinter, ref defaults) == true)
            {
                // ドキュメントの開始を通知
                if (DllWrapper.StartDocPrinter(hPrinter, 1, di))
                {
                    // ドキュメントの開始
                    if (DllWrapper.StartPagePrinter(hPrinter))
                    {
                        // ドキュメントの書込み
                        bSuccess = DllWrapper.WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);

                        // ドキュメントの終了
                        DllWrapper.EndPagePrinter(hPrinter);
                    }

                    // ドキュメントの終了を通知
                    DllWrapper.EndDocPrinter(hPrinter);
                }

                // プリンタの終了
                DllWrapper.ClosePrinter(hPrinter);
            }

            if (bSuccess == false)
            {
                Int32 nError;

                // Win32 Error Code の取得
                nError = Marshal.GetLastWin32Error();
            }
            return bSuccess;
        }

        // バイナリーデータprint
        public static bool SendBytesToPrinter(string szPrinterName, byte[] pBytes, Int32 dwCount)
        {
            // Follows the same document sequence as the IntPtr overload, but the managed array
            // goes to WritePrinter directly, so no unmanaged copy is made.
            Int32 dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DllWrapper.DOCINFOA di = new DllWrapper.DOCINFOA();
            bool bSuccess = false;
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;

            di.pDocName = "                    ";
            di.pDataType = "RAW";

            // プリンタの起動
            if (DllWrapper.OpenPrinter((szPrinterName).Normalize(), out hPrinter, ref defaults) == true)
            {
                // ドキュメントの開始を通知
                if (DllWrapper.StartDocPrinter(hPrinter, 1, di))
                {
                    // ドキュメントの開始
                    if (DllWrapper.StartPagePrinter(hPrinter))
                    {
                        // ドキュメントの書込み
                        bSuccess = DllWrapper.WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);

                        // ドキュメントの終了
                        DllWrapper.EndPagePrinter(hPrinter);
                    }

                    // ドキュメントの終了を通知
                    DllWrapper.EndDocPrinter(hPrinter);
                }

                // プリンタの終了
                DllWrapper.ClosePrinter(hPrinter);
            }

            if (bSuccess == false)
            {
                Int32 nError;

                // Win32 Error Code の取得
                nError = Marshal.GetLastWin32Error();
            }
            return bSuccess;
        }

        // ファイルprint
        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // ファイルを開く
            FileStream fs = new FileStream(szFileName, FileMode.Open);

            // バイナリーリーダーにストリームを渡す
            BinaryReader br = new BinaryReader(fs);

            Byte[] bytes = new Byte[fs.Length];
            bool bSuccess = false;

            // ポインタの初期化
            IntPtr pUnmanagedBytes = new IntPtr(0);
            // A file longer than Int32.MaxValue bytes makes Convert.ToInt32 throw
            // OverflowException, and a missing file already throws in the FileStream constructor.
            // These failures arrive as exceptions, not as false.
            int nLength = Convert.ToInt32(fs.Length);

            // ストリームからバイトを読み取る
            bytes = br.ReadBytes(nLength);
            // Closing the reader also closes fs, so the file is released before the print job
            // starts.
            br.Close();

            // 読み取るのに必要なメモリを作成
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);

            // マネージド配列をアンマネージドメモリーにコピー
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);

            // ドキュメントの印刷
            bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);

            // メモリを解放する
            Marshal.FreeCoTaskMem(pUnmanagedBytes);
            pUnmanagedBytes = IntPtr.Zero;

            return bSuccess;
        }

        // 文字列print
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            IntPtr pBytes;
            Int32 dwCount;

            // Bytes of the ANSI copy below; a double-byte character takes two.
            dwCount = Encoding.Default.GetByteCount(szString);
            // StringToCoTaskMemAnsi adds a terminating zero byte. dwCount does not count it, so
            // the terminator is not sent.
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);

            bool bSuccess = SendBytesToPrinter(szPrinterName, pBytes, dwCount);

            Marshal.FreeCoTaskMem(pBytes);
            pBytes = IntPtr.Zero;

            return bSuccess;
        }

        ///************************************************
        ///関数名：ResetLM
        ///機能　：LM再送要求(パラレル)
        ///引数　：I/O 処理対象のレコード番号
        ///　　　：O   ROMバージョン
        ///　　　：O   ROMバージョン
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static bool ResetLM(int rec_no, string printer, string type, out string rom_str, out int rom, out int fw_type)
        {
            string rom_digits;
            byte mem;
            bool tRes;
            bool result=false;

            // Set before any branch so that every path leaves it defined. Only the K models with
            // '4' at index 2, or eight characters with '1' at index 6, change it.
            fw_type = 0;

            // ACG/Windows/プリンター接続
            if (global.type_list[rec_no] == TableData.printer_type[(int)PRINTER_TYPE.SK1])
            {
                // Port status is cleared and every queued job purged before any query is sent, so
                // the query commands are not held behind stuck jobs.
                SetPrinterInfo(printer, 0);
                CancelPrintJob(printer);

                // Starts empty so that the out parameter holds a value even when the ROM query is
                // skipped or fails.
                rom_str = "";
                String model;
                // A failed query, or a null or empty model, sends the code to the fallback branch
                // below.
                tRes = PrinterTypeLoad(rec_no, printer, out model);
                if (tRes == true && model != "" && model != null)
                {
                    tRes = PrinterRomLoad(rec_no, printer, out rom_str);
                    if (tRes == true)
                    {
                        try
                        {
                            // For a reply shaped like "V1.23": character 1 plus characters 3 and 4
                            // give "123", so rom = 123. Anything not parsing to three digits falls
                            // back to 100.
                            rom_digits = rom_str.Substring(1, 1) + rom_str.Substring(3, 2);
                            rom = Int32.Parse(rom_digits);
                            if (rom < 100 || rom > 999) rom = 100;
                        }
                        catch
                        {
                            rom = 100;
                        }
                    }
                    else
                    {
                        rom = 100;
                    }
                }
                else
                {
                    // If the model cannot be read, "SD3-21" is assumed, which takes the 'D' branch
                    // below.
                    rom = 100;
                    model = "SD3-21";
                }

                // Every branch uses the same read-modify-write. The switch byte is saved only when
                // it was read, so 0x40 is added while all other switch bits keep their current
                // values.
                if (model[1] == 'K')
                {
                    // With 'K' at index 1, a '4' at index 2 always leads to the switch write, as
                    // does an eight-character model with '1' at index 6. Other K models write only
                    // above the ROM thresholds. result becomes true as soon as the write step is
                    // reached, even if MemorySwLoad then fails.
                    if (model[2] == '4')
                    {
                        if (model[4] == '2')
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        else if (model[4] == '3')
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        else
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        // fw_type tells FwUpdate the firmware file format: 2 selects BinAnalize, 1
                        // HexAnalize and 0 MotAnalize.
                        fw_type = 2;
                    }
                    else if (model.Length == 8 && model[6] == '1')
                    {
                        if (model[4] == '2')
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        else if (model[4] == '3')
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        else
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                        fw_type = 1;
                    }
                    else if (model[4] == '2')
                    {
                        // For these models the switch is written only from ROM 200 upward, and
                        // below for 232. The fallback rom of 100 therefore never writes it.
                        if (rom >= 200)
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                    }
                    else if (model[4] == '3')
                    {
                        if (rom >= 200)
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                    }
                    else
                    {
                        // Worked example: a K model whose index 4 is neither '2' nor '3' with rom
                        // 231 leaves the switch untouched and result false, while rom 232 writes
                        // it.
                        if (rom >= 232)
                        {
                            tRes = MemorySwLoad(rec_no, printer, out mem);
                            if (tRes == true)
                            {
                                mem |= 0x40;
                                MemorySwSave(printer, mem);
                            }
                            result = true;
                        }
                    }
                }
                else if (model[1] == 'D')
                {
                    // Every model with 'D' at index 1, including the assumed fallback, gets the
                    // switch write whatever its ROM version, and fw_type stays 0. Any other
                    // character at index 1 leaves result false.
                    tRes = MemorySwLoad(rec_no, printer, out mem);
                    if (tRes == true)
                    {
                        mem |= 0x40;
                        MemorySwSave(printer, mem);
                    }
                    result = true;
                }
            }
            else
            {
                // Records that are not SK1 skip every device query. rom is set to 100, the same
                // fallback used above.
                rom_str = "";
                rom = 100;
                result = true;
            }
            // Sent for every printer type, whether or not the steps above succeeded.
            SendAutoResponse(printer, type);
            return result;
        }

        ///************************************************
        ///関数名：SendAutoResponse
        ///機能　：自動応答コマンド送信
        ///引数　：I プリンター名
        ///　　　：I プリンター種別
        ///戻り値：なし
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static void SendAutoResponse(string printer, string type)
        {
            // Each command table is copied into its own CoTaskMem block for the IntPtr send
            // overload. All four blocks are allocated and freed on every call, though at most two
            // are sent.
            IntPtr GS_a_e = Marshal.AllocCoTaskMem(TableData.GS_a_e.Length);
            IntPtr GS_R_1 = Marshal.AllocCoTaskMem(TableData.GS_R_1.Length);
            IntPtr GS_a_1 = Marshal.AllocCoTaskMem(TableData.GS_a_1.Length);
            IntPtr AUTORESPONSE_REPEAT = Marshal.AllocCoTaskMem(TableData.AUTORESPONSE_REPEAT.Length);

            Marshal.Copy(TableData.GS_a_e, 0, GS_a_e, TableData.GS_a_e.Length);
            Marshal.Copy(TableData.GS_R_1, 0, GS_R_1, TableData.GS_R_1.Length);
            Marshal.Copy(TableData.GS_a_1, 0, GS_a_1, TableData.GS_a_1.Length);
            Marshal.Copy(TableData.AUTORESPONSE_REPEAT, 0, AUTORESPONSE_REPEAT, TableData.AUTORESPONSE_REPEAT.Length);

            // ACG/Windows/プリンター接続
            if (type.Equals(TableData.printer_type[(int)PRINTER_TYPE.SK1]))
            {
                // SK1 gets two separate jobs, GS_a_e and then AUTORESPONSE_REPEAT, in that order.
                // AL gets GS_R_1 and uTP gets GS_a_1, while any other type string sends nothing.
                // The send results are not returned.
                SendBytesToPrinter(printer, GS_a_e, TableData.GS_a_e.Length);
                SendBytesToPrinter(printer, AUTORESPONSE_REPEAT, TableData.AUTORESPONSE_REPEAT.Length);
            }
            else if (type.Equals(TableData.printer_type[(int)PRINTER_TYPE.AL]))
            {
                SendBytesToPrinter(printer, GS_R_1, TableData.GS_R_1.Length);
            }
            else if (type.Equals(TableData.printer_type[(int)PRINTER_TYPE.uTP]))
            {
                SendBytesToPrinter(printer, GS_a_1, TableData.GS_a_1.Length);
            }

            Marshal.FreeCoTaskMem(GS_a_e);
            Marshal.FreeCoTaskMem(GS_R_1);
            Marshal.FreeCoTaskMem(GS_a_1);
            Marshal.FreeCoTaskMem(AUTORESPONSE_REPEAT);

            GS_a_e = IntPtr.Zero;
            GS_R_1 = IntPtr.Zero;
            GS_a_1 = IntPtr.Zero;
            AUTORESPONSE_REPEAT = IntPtr.Zero;
        }

        ///************************************************
        ///関数名：CancelPrintJob
        ///機能　：プリンターの印刷ジョブを全て削除する
        ///引数　：I プリンター名
        ///戻り値：
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static void CancelPrintJob(string printer)
        {
            // SetPrinter takes a control command at level 0 with a null buffer, as below.
            IntPtr hPrinter;
            DllWrapper.PRINTER_DEFAULTS defaults;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 0x000F000C;
            DllWrapper.OpenPrinter(printer, out hPrinter, ref defaults);
            // PRINTER_CONTROL_PURGE deletes every job in the queue, including the one printing.
            DllWrapper.SetPrinter(hPrinter, 0, IntPtr.Zero, DllWrapper.PRINTER_CONTROL_PURGE); // cancel all print job
            DllWrapper.ClosePrinter(hPrinter);
        }

        ///************************************************
        ///関数名：PrinterRomLoad
        ///機能　：ROMバージョン取得
        ///引数　：I レコード番号
        ///　　　：I プリンター名
        ///　　　：O ROMバージョン
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        ///**********************************************
        public static bool PrinterRomLoad(int rec_no, string printer, out string rom)
        {
            int length = 0;
            int i, j;
            bool flag = true;
            bool res;
            byte[] str_get = new byte[32];
            rom = "";

            string port = GetPortName(printer);

            // The query is sent up to 10 times, each followed by up to 100 reads. On the spooler
            // path every read waits 100 ms first, so one send waits about 10 seconds and the whole
            // search at most about 100 seconds. The serial path is paced only by the port's read
            // timeout.
            for (j = 0; j < 10 && flag != false; j++)
            {
                res = SendBytesToPrinter(printer, TableData.PRINTER_ROM_GET, TableData.PRINTER_ROM_GET.Length);
                // A failed send ends the whole search at once with false, with no further retries.
                if (res == false) return false;

                for (i = 0; i < 100 && flag != false; i++)
                {
                    // This port name selects the serial path for this record instead of the
                    // spooler's raw read.
                    if (port == "127.0.0.1")
                    {
                        length = str_get.Length;
                        res = SerialData.serial_port_read(rec_no, str_get, ref length);
                    }
                    else
                    {
                        Thread.Sleep(100);
                        length = str_get.Length;
                        IntPtr get_ptr = Marshal.AllocHGlobal(length);
                        res = DllWrapper.ReadRawData(printer, get_ptr, ref length);
                        Marshal.Copy(get_ptr, str_get, 0, length);
                        Marshal.FreeHGlobal(get_ptr);
                        get_ptr = IntPtr.Zero;
                    }

                    if (res == true)
                    {
                        if (length > 0)
                        {
                            // Replies of any other length or with other leading bytes are skipped,
                            // and the next read is tried.
                            if (length == 7)
                            {
                                if (str_get[0] == '_' && str_get[1] == 'V')
                                {
                                    flag = false;
                                    // break leaves the read loop and flag = false ends the send
                                    // loop, so str_get and length still hold the matching reply.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The length of the last read decides. The leading '_' and the last byte are dropped,
            // so a 7-byte reply gives 5 characters from bytes 1 to 5.
            if (length >= 2)
            {
                length -= 2;
                byte[] rom_byte = new byte[length];
                for (i = 0; i < length; i++)
                {
                    rom_byte[i] = str_get[i + 1];
                }
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
                rom = enc.GetString(rom_byte);
                res = true;
            }
            else
            {
                res = false;
            }
            return res;
        }

        ///************************************************
        ///関数名：PrinterTypeLoad
        ///機能　：type取得
        ///引数　：I レコード番号
        ///　　　：I プリンター名
        ///　　　：O type
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static bool PrinterTypeLoad(int rec_no, string printer, out string type)
        {
            int length = 0;
            int i, j;
            bool flag = true;
            bool res;
            byte[] str_get = new byte[32];
            type = "";
            string port = GetPortName(printer);

            for (j = 0; j < 10 && flag != false; j++)
            {
                // Uses the same send-and-poll loop as PrinterRomLoad, with the type query command.
                res = SendBytesToPrinter(printer, TableData.PRINTER_TYPE_GET, TableData.PRINTER_TYPE_GET.Length);
                if (res == false) return false;
                for (i = 0; i < 100 && flag != false; i++)
                {
                    if (port == "127.0.0.1")
                    {
                        length = str_get.Length;
                        res = SerialData.serial_port_read(rec_no, str_get, ref length);
                    }
                    else
                    {
                        Thread.Sleep(100);
                        length = str_get.Length;
                        IntPtr get_ptr = Marshal.AllocHGlobal(length);
                        res = DllWrapper.ReadRawData(printer, get_ptr, ref length);
                        Marshal.Copy(get_ptr, str_get, 0, length);
                        Marshal.FreeHGlobal(get_ptr);
                        get_ptr = IntPtr.Zero;
                    }

                    if (res == true)
                    {
                        if (length > 0)
                        {
                            // Any reply longer than 6 bytes that starts with '_' is accepted.
                            // Unlike PrinterRomLoad, the second byte is not checked.
                            if (length > 6)
                            {
                                if (str_get[0] == '_')
                                {
                                    flag = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Only the leading '_' is dropped. For an 8-byte reply, bytes 1 to 7 become the model
            // string. A reply shorter than the loop above takes is no answer.
            if (length > 6)
            {
                length -= 1;
                byte[] type_byte = new byte[length];
                for (i = 0; i < length; i++)
                {
                    type_byte[i] = str_get[i + 1];
                }
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
                type = enc.GetString(type_byte);
                res = true;
            }
            else
            {
                res = false;
            }
            return res;
        }

        ///************************************************
        ///関数名：MemorySwLoad
        ///機能　：メモリSW取得
        ///引数　：I レコード番号
        ///　　　：I プリンター名
        ///　　　：O メモリSWデータ
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static bool MemorySwLoad(int rec_no, string printer, out byte mem)
        {
            int length = 0;
            int i, j;
            bool flag = true;
            bool res;
            byte[] str_get = new byte[32];
            mem = 0;

            string port = GetPortName(printer);

            for (j = 0; j < 10 && flag != false; j++)
            {
                // Uses the same send-and-poll loop as PrinterRomLoad, with the memory switch query
                // command.
                res = SendBytesToPrinter(printer, TableData.MEMORY_SW_GET, TableData.MEMORY_SW_GET.Length);
                if (res == false) return false;

                for (i = 0; i < 100 && flag != false; i++)
                {
                    if (port == "127.0.0.1")
                    {
                        length = str_get.Length;
                        res = SerialData.serial_port_read(rec_no, str_get, ref length);
                    }
                    else
                    {
                        Thread.Sleep(100);
                        length = str_get.Length;
                        IntPtr get_ptr = Marshal.AllocHGlobal(length);
                        res = DllWrapper.ReadRawData(printer, get_ptr, ref length);
                        Marshal.Copy(get_ptr, str_get, 0, length);
                        Marshal.FreeHGlobal(get_ptr);
                        get_ptr = IntPtr.Zero;
                    }

                    if (res == true)
                    {
                        if (length > 0)
                        {
                            if (length == 5)
                            {
                                // A 5-byte reply must start with 0x10 0x02, and its third byte is
                                // the switch value.
                                if (str_get[0] == 0x10 && str_get[1] == 0x02)
                                {
                                    flag = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Succeeds only when the last read was 5 bytes long.
            if (length == 5)
            {
                // On failure mem stays 0, and ResetLM then writes nothing back.
                mem = str_get[2];
                res = true;
            }
            else
            {
                res = false;
            }
            return res;
        }

        ///************************************************
        ///関数名：MemorySwSave
        ///機能　：メモリSW設定
        ///引数　：I プリンター名
        ///　　　：I メモリSWデータ
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        /// ///**********************************************
        public static bool MemorySwSave(string printer, byte mem)
        {
            int i, j;
            bool res;
            // The frame is MEMORY_SW_SET followed by the one switch byte. For example, a 3-byte
            // command table gives a 4-byte job.
            byte[] buffer = new byte[TableData.MEMORY_SW_SET.Length + 1];
            j = 0;
            for (i = 0; i < TableData.MEMORY_SW_SET.Length; i++)
            {
                buffer[j++] = TableData.MEMORY_SW_SET[i];
            }
            buffer[j++] = mem;
            // The bytes are sent as one RAW job through the byte-array overload, and its result is
            // returned.
            res = SendBytesToPrinter(printer, buffer, buffer.Length);
            if (res == false) return false;
            else return true;
        }

        /// <summary>
        /// Parses the firmware file into text, encodes it in Shift_JIS and sends it as one job.
        /// Type 0 sends TRANS, data, START; other types add ERASE before them.
        /// </summary>
        public static bool FwUpdate(string prn_name,int fw_type,string fw_name)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
            int i, j;
            bool flag;

            StringBuilder list = new StringBuilder();
            String rom;

            // A parser exception counts as a failed parse.
            try
            {
                // 0 selects MotAnalize, 1 selects HexAnalize, and any other value selects
                // BinAnalize. Each parser appends its text to list.
                if (fw_type == 0)
                {
                    flag = FileData.MotAnalize(fw_name, list, out rom);
                }
                else if (fw_type == 1)
                {
                    flag = FileData.HexAnalize(fw_name, list);
                }
                else
                {
                    flag = FileData.BinAnalize(fw_name, list);
                }
            }
            catch (Exception)
            {
                flag = false;
            }

            // list.Clear drops any partial text a failed parser may have left before returning
            // false.
            if (flag == false) { list.Clear(); return false; }

            // The parsed text becomes bytes in the Shift_JIS code page, the same encoding the
            // *Load helpers use for replies.
            byte[] send_byte = enc.GetBytes(list.ToString());
            // An empty image is never sent.
            if (send_byte.Length == 0) return false;

            if (fw_type == 0)
            {
                // Worked size: with TRANS of t bytes, an image of n bytes and START of s bytes,
                // the buffer is t + n + s bytes, and j ends exactly at buffer.Length.
                byte[] buffer = new byte[TableData.FW_WRITE_TRANS.Length + send_byte.Length + TableData.FW_WRITE_START.Length];

                j = 0;
                for (i = 0; i < TableData.FW_WRITE_TRANS.Length; i++)
                {
                    buffer[j++] = TableData.FW_WRITE_TRANS[i];
                }

                for (i = 0; i < send_byte.Length; i++)
                {
                    buffer[j++] = send_byte[i];
                }

                for (i = 0; i < TableData.FW_WRITE_START.Length; i++)
                {
                    buffer[j++] = TableData.FW_WRITE_START[i];
                }

                // The buffer is copied to CoTaskMem for the IntPtr overload and freed right after
                // the send.
                IntPtr pBuffer = Marshal.AllocCoTaskMem(buffer.Length);
                Marshal.Copy(buffer, 0, pBuffer, buffer.Length);

                SendBytesToPrinter(prn_name, pBuffer, buffer.Length);
                Marshal.FreeCoTaskMem(pBuffer);
                pBuffer = IntPtr.Zero;
            }
            else
            {
                // Uses the same layout with the ERASE table placed first, so the printer receives
                // ERASE, TRANS, image and START in one RAW job.
                byte[] buffer = new byte[TableData.FW_WRITE_ERASE.Length + TableData.FW_WRITE_TRANS.Length + send_byte.Length + TableData.FW_WRITE_START.Length];

                j = 0;
                for (i = 0; i < TableData.FW_WRITE_ERASE.Length; i++)
                {
                    buffer[j++] = TableData.FW_WRITE_ERASE[i];
                }

                for (i = 0; i < TableData.FW_WRITE_TRANS.Length; i++)
                {
                    buffer[j++] = TableData.FW_WRITE_TRANS[i];
                }

                for (i = 0; i < send_byte.Length; i++)
                {
                    buffer[j++] = send_byte[i];
                }

                for (i = 0; i < TableData.FW_WRITE_START.Length; i++)
                {
                    buffer[j++] = TableData.FW_WRITE_START[i];
                }

                IntPtr pBuffer = Marshal.AllocCoTaskMem(buffer.Length);
                Marshal.Copy(buffer, 0, pBuffer, buffer.Length);

                SendBytesToPrinter(prn_name, pBuffer, buffer.Length);
                Marshal.FreeCoTaskMem(pBuffer);
                pBuffer = IntPtr.Zero;
            }
            // True means the image was parsed and handed over. The result of the send itself is
            // not checked.
            return true;
        }
    }
}
