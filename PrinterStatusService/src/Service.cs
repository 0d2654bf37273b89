/*
 * Windows service that polls up to eight configured printers, one BackgroundWorker per slot. It
 * turns each reading into status bits, pushes changes to the printer driver, and sends mail and
 * log lines on changes. OnStart first resolves the install folder from the registry and reads the
 * service ini. It then waits for the print spooler, loads per-printer settings, and opens serial
 * ports and network forwarders. Only after that does it start the command server and the workers.
 * All shared state lives in static global arrays indexed by slot number. thread_state,
 * thread_alive and update_flag coordinate the workers with start, stop and reload, and process_flg
 * gates whether a worker polls at all.
 */
namespace PrinterStatusService
{
    using System;
    using System.Collections.Generic;
    using System.Net.Mail;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;
    using System.ComponentModel;
    using System.ServiceProcess;
    using Microsoft.Win32;

    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Eight workers, one per slot 0–7; each DoWork handler below calls
        /// background_working_process with its own fixed slot number.
        /// </summary>
        private BackgroundWorker backgroundWorker1;
        private BackgroundWorker backgroundWorker2;
        private BackgroundWorker backgroundWorker3;
        private BackgroundWorker backgroundWorker4;
        private BackgroundWorker backgroundWorker5;
        private BackgroundWorker backgroundWorker6;
        private BackgroundWorker backgroundWorker7;
        private BackgroundWorker backgroundWorker8;
        /// <summary>
        /// Per-slot network forwarders, created in OnStart only for slots below regist_num; OnStop
        /// stops the same range, so regist_num must not exceed 8.
        /// </summary>
        private NetworkData[] com_data = new NetworkData[8];
        private StreamWriter[] writer = new StreamWriter[8];
        /// <summary>
        /// Command server started once in OnStart with the remote settings' command value, after
        /// get_printer_list has loaded them, and stopped from stop_background.
        /// </summary>
        private ServerData server_cmd = new ServerData();

        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup order matters: the install folder must be known before IniFileRead and
        /// get_printer_list build paths. The spooler must be running before ports and workers are
        /// set up. Workers start last, with process_flg already true.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            bool check_flag = false;

            global.SelectLang = System.Globalization.CultureInfo.CurrentUICulture.Name;
            global.Initialize();

            // This loop runs over regist_num as global holds it before IniFileRead sets the new
            // count, blanking names, ports, types and rates and resetting each status to normal.
            for (int i = 0; i < global.regist_num; i++)
            {
                global.printer_list[i] = "";
                global.serial_port_list[i] = "";
                global.tcp_port_list[i] = -1;
                global.type_list[i] = "";
                global.baud_rate_list[i] = -1;
                global.current_status[i] = global.STATUS_STR_NORMAL;
                global.current_fw_type[i] = 0;
            }

            // レジストリからインストールフォルダを取得する
            RegistryKey reg_key = Microsoft.Win32.Registry.LocalMachine;
            // On 64-bit Windows the driver key is read through the 32-bit registry view under
            // WOW6432Node.
            if (Environment.Is64BitOperatingSystem)
            {
                reg_key = reg_key.OpenSubKey(@"software\WOW6432Node\PeldaVel\VelnerixUtilityPrinterDriver");
            }
            else
            {
                reg_key = reg_key.OpenSubKey(@"software\PeldaVel\VelnerixUtilityPrinterDriver");
            }

            // A missing key falls back to a fixed default folder; a key without an INSTALL_DIR
            // value leaves InstallDir null, because GetValue returns null for a missing value.
            if (reg_key != null)
            {
                global.InstallDir = (string)reg_key.GetValue("INSTALL_DIR");
                reg_key.Close();
            }
            else
            {
                global.InstallDir = @"C:\VelnerixDriver\";
            }

            // Sets regist_num, printer_list and type_list, which get_printer_list and the port
            // loop below rely on.
            IniFileRead();

            // スプールサービスチェック待ち時間
            if (global.proc_SpoolerCheckTime != 0)
            {
                // The wait time is in minutes: six checks ten seconds apart per unit. Example: a
                // value of 3 allows 18 checks, up to about 180 seconds, stopping at the first
                // check that finds the spooler running.
                for (int i = 0; i < global.proc_SpoolerCheckTime * 6; i++)
                {
                    check_flag = check_spooler();
                    if (check_flag == true)
                        break;

                    System.Threading.Thread.Sleep(10000);
                }
                // If the spooler never reaches Running, OnStart returns early and no ports,
                // forwarders, command server or workers are started.
                if (check_flag == false)
                    return;
            }
            else
            {
                // With a wait time of 0 the spooler is checked exactly once, with no retry.
                check_flag = check_spooler();
                if (check_flag == false)
                    return;
            }

            // Raw data is initialised before any worker exists; stop_background_common and
            // printer_list_update clear it later.
            DllWrapper.InitRawData();
            // Workers must not refresh a slot while get_printer_list rewrites paths and settings.
            // So update flags are cleared first and raised again only after all workers are
            // running.
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                global.update_flag[thread_num] = false;
            }
            get_printer_list();
            // ローカルプリンター：シリアルポートを開き、TCPからの転送を開始する
            for (int i = 0; i < global.regist_num; i++)
            {
                SerialData.serial_port_open(i);
                com_data[i] = new NetworkData();
                com_data[i].Start(i);
            }
            // For each named printer, old log and journal files are pruned using that slot's
            // Remove setting, which get_printer_list has just loaded.
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                if (global.printer_list[thread_num] != null &&
                    global.printer_list[thread_num] != "")
                {
                    FileData.LogRemove(global.Init[thread_num].Remove);
                    FileData.JournalRemove(global.printer_list[thread_num], global.Init[thread_num].Remove);
                }
            }
            // process_flg must be true before the workers start; while it is false each worker
            // only sleeps in 250 ms steps.
            global.process_flg = true;
            server_cmd.Start(0, global.RemoteInit.Command);
            // All eight workers start even when fewer printers are registered; for a slot at or
            // above regist_num, printer_list_update returns at once.
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                start_background(thread_num);
            }
            // Raising update_flag last makes each worker run printer_list_update on its first
            // active pass; the worker clears its own flag at the end of that pass.
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                global.update_flag[thread_num] = true;
            }
        }

        /// <summary>
        /// Reloads the service ini and per-printer settings without touching serial ports,
        /// forwarders, the command server or workers. Update flags are dropped during the reload
        /// and raised afterwards, so each running worker refreshes its port name, online state and
        /// version data once.
        /// </summary>
        public void start_process()
        {
            global.Initialize();

            for (int i = 0; i < global.regist_num; i++)
            {
                global.printer_list[i] = "";
                global.serial_port_list[i] = "";
                global.tcp_port_list[i] = -1;
                global.type_list[i] = "";
                global.baud_rate_list[i] = -1;
                global.current_status[i] = global.STATUS_STR_NORMAL;
                global.current_fw_type[i] = 0;
            }

            IniFileRead();

            DllWrapper.InitRawData();
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                global.update_flag[thread_num] = false;
            }
            // プリンターリストを取得する
            get_printer_list();
            for (int thread_num = 0; thread_num < 8; thread_num++)
            {
                global.update_flag[thread_num] = true;
            }
        }

        /// <summary>
        /// Cleanup runs only when slot 0 was marked running. Each stop_background waits up to about
        /// five seconds for its worker. Forwarders and serial ports are closed for registered slots
        /// only after all workers were asked to stop.
        /// </summary>
        protected override void OnStop()
        {
            if (global.thread_state[0] == true)
            {
                for (int thread_num = 0; thread_num < 8; thread_num++)
                {
                    stop_background(thread_num);
                }
                stop_background_common();
                for (int i = 0; i < global.regist_num; i++)
                {
                    com_data[i].Stop();
                    SerialData.serial_port_close(i);
                }
            }
        }

        /// <summary>
        /// Builds each registered slot's file paths by plain concatenation of InstallDir, printer
        /// name and file name. It then loads that slot's printer and mail settings and returns
        /// regist_num unchanged.
        /// </summary>
        private int get_printer_list()
        {
            int num, i;
            string printer_name = null;

            num = global.regist_num;

            for (i = 0; i < num; i++)
            {
                printer_name = global.printer_list[i];
                // InstallDir must end with a separator, as the fixed default does. Example:
                // InstallDir D:\Drv\ and printer P1 give D:\Drv\P1\current_setting.ini.
                global.INIFILE_NAME[i] = global.InstallDir + printer_name + "\\current_setting.ini";
                global.INIDIR_NAME[i] = global.InstallDir + printer_name + @"\";
                global.MAIL_INIFILE_NAME[i] = global.InstallDir + printer_name + "\\mail_setting.ini";
                global.WORK_FILE_NAME[i] = global.InstallDir + printer_name + "\\work_file.bin";
                ConfigData.ini_file_load(i, global.INIFILE_NAME[i]);
                ConfigData.mail_ini_file_load(i, global.MAIL_INIFILE_NAME[i]);
            }

            // The remote settings file comes from the folder of the last slot processed. With
            // regist_num 0, printer_name stays null, which concatenates as empty, so the path is
            // InstallDir followed directly by \remote_setting.ini.
            global.REMOTE_INIFILE_NAME = global.InstallDir + printer_name + "\\remote_setting.ini";
            ConfigData.remote_ini_file_load(global.REMOTE_INIFILE_NAME);

            return num;
        }

        /// <summary>
        /// Reads the service ini at a fixed path. pss_ini_file_load returns the number of
        /// registered printers and fills printer_list and type_list by reference. The integer
        /// options arrive through locals that start at 0.
        /// </summary>
        private void IniFileRead()
        {
            string proc_ini_path = "C:\\VelnerixService\\PrinterStatusService.ini";
            int proc_LongStatusFlag = 0;
            int proc_MultiStatusFlag = 0;
            int proc_AutoResponseOutputFlag = 0;
            int proc_SpoolerCheckTime = 0;

            global.regist_num = ConfigData.pss_ini_file_load(proc_ini_path, ref global.printer_list, ref global.type_list,
                ref proc_LongStatusFlag, ref proc_MultiStatusFlag,
                ref proc_AutoResponseOutputFlag, ref proc_SpoolerCheckTime);
            // Each flag becomes true only when the ini value is exactly 1; any other value, such
            // as 2 or -1, counts as false.
            if (proc_LongStatusFlag == 1)
            {
                global.proc_LongStatusFlag = true;
            }
            else
            {
                global.proc_LongStatusFlag = false;
            }
            if (proc_MultiStatusFlag == 1)
            {
                global.proc_MultiStatusFlag = true;
            }
            else
            {
                global.proc_MultiStatusFlag = false;
            }
            if (proc_AutoResponseOutputFlag == 1)
            {
                global.proc_AutoResponseOutputFlag = true;
            }
            else
            {
                global.proc_AutoResponseOutputFlag = false;
            }
            // The spooler wait time stays an integer count; OnStart turns it into ten-second
            // checks.
            global.proc_SpoolerCheckTime = proc_SpoolerCheckTime;
        }

        /// <summary>
        /// Checks the local print spooler once and returns true only if it is Running at that
        /// moment; a service still starting counts as not running.
        /// </summary>
        private bool check_spooler()
        {
            bool check_flag = false;
            ServiceController sc = new ServiceController("spooler", ".");

            if (sc.Status == ServiceControllerStatus.Running)
            {
                check_flag = true;
            }
            sc.Dispose();
            return check_flag;
        }

        /// <summary>
        /// Slots at or above num are skipped, so the workers of unused slots leave their entries
        /// untouched. For a registered slot, raw data is cleared on each refresh before the port
        /// name and online state are read again.
        /// </summary>
        private void printer_list_update(int proc_no, int num)
        {
            if (proc_no >= num)
                return;

            DllWrapper.ClearRawData();

            // ポート名を取得する
            global.port_list[proc_no] = PrinterData.GetPortName(global.printer_list[proc_no]);

            // プリンターが有効か判断する
            global.online_list[proc_no] = PrinterData.CheckPrinterOnline(global.printer_list[proc_no]);

            // Version and firmware data are read only for a printer that is online now; an offline
            // one gets them later, when its worker sees it come online.
            if (global.online_list[proc_no] == true)
            {
                global.actfordriver_version[proc_no] = PrinterData.ResetLM(proc_no, global.printer_list[proc_no], global.type_list[proc_no],
                                        out global.current_version_str[proc_no], out global.current_version[proc_no],
                                        out global.current_fw_type[proc_no]);
            }
        }

        /// <summary>
        /// Marks the slot as requested to run and not yet alive, then starts its worker; the worker
        /// itself sets thread_alive to true. A proc_no outside 0–7 starts nothing but still returns
        /// true. Calling this while the worker is still busy makes RunWorkerAsync throw
        /// InvalidOperationException.
        /// </summary>
        public bool start_background(int proc_no)
        {
            bool result = false;

            global.thread_alive[proc_no] = false;
            global.thread_state[proc_no] = true;
            if (proc_no == 0)
            {
                this.backgroundWorker1.RunWorkerAsync();
            }
            else if (proc_no == 1)
            {
                this.backgroundWorker2.RunWorkerAsync();
            }
            else if (proc_no == 2)
            {
                this.backgroundWorker3.RunWorkerAsync();
            }
            else if (proc_no == 3)
            {
                this.backgroundWorker4.RunWorkerAsync();
            }
            else if (proc_no == 4)
            {
                this.backgroundWorker5.RunWorkerAsync();
            }
            else if (proc_no == 5)
            {
                this.backgroundWorker6.RunWorkerAsync();
            }
            else if (proc_no == 6)
            {
                this.backgroundWorker7.RunWorkerAsync();
            }
            else if (proc_no == 7)
            {
                this.backgroundWorker8.RunWorkerAsync();
            }

            result = true;

            return result;
        }

        /// <summary>
        /// Clears thread_state so the worker loop ends after its current pass, then polls
        /// thread_alive every 100 ms up to 50 times, about five seconds. On timeout it returns
        /// false and the worker is left running. The command server is stopped on every call,
        /// before the slot's flag is cleared.
        /// </summary>
        public bool stop_background(int proc_no)
        {
            server_cmd.Stop();

            global.thread_state[proc_no] = false;

            int i;
            for (i = 0; i < 50; i++)
            {
                if (global.thread_alive[proc_no] == false)
                    break;

                System.Threading.Thread.Sleep(100);
            }
            if (i == 50)
                return false;

            global.thread_alive[proc_no] = false;
            global.thread_state[proc_no] = false;

            return true;
        }

        /// <summary>
        /// Clears the raw data held through DllWrapper once the workers have been asked to stop.
        /// </summary>
        public void stop_background_common()
        {
            DllWrapper.ClearRawData();
        }

        /// <summary>
        /// Calls ReadCancel only for registered printers that are online at this moment; offline
        /// ones are skipped.
        /// </summary>
        private void AllReadCancel()
        {
            for (int i = 0; i < global.regist_num; i++)
            {
                if (PrinterData.CheckPrinterOnline(global.printer_list[i]))
                {
                    DllWrapper.ReadCancel(global.printer_list[i]);
                }
            }
        }

        // ステータスメッセージ
        private string StatusMessage(int type)
        {
            // Without multi-status only the highest-priority set bit is named, in the order: other
            // error, jam, head open, paper end, drawing wait, near end, offline. With multi-status
            // every set bit is named in that same order, joined by +. Example: PAPER plus NEAREND
            // gives the jam text alone in single mode and jam+near end in multi mode. A value of
            // 0, or bits not tested here such as NOT_AVAILABLE, gives an empty string.
            string result = "";

            if (global.proc_MultiStatusFlag == false)
            {
                if ((type & (int)global.STATUS.OTHER_ERROR) != 0)
                    result = global.STATUS_STR_OTHER_ERROR;
                else if ((type & (int)global.STATUS.PAPER) != 0)
                    result = global.STATUS_STR_PAPER_JAM;
                else if ((type & (int)global.STATUS.COVER) != 0)
                    result = global.STATUS_STR_HEAD_OPEN;
                else if ((type & (int)global.STATUS.ROLLSENS) != 0)
                    result = global.STATUS_STR_PAPER_END;
                else if ((type & (int)global.STATUS.DRAWWAIT) != 0)
                    result = global.STATUS_STR_WAIT_DRAWING;
                else if ((type & (int)global.STATUS.NEAREND) != 0)
                    result = global.STATUS_STR_NEAR_END;
                else if ((type & (int)global.STATUS.WAIT) != 0)
                    result = global.STATUS_STR_OFFLINE;
            }
            else
            {
                if ((type & (int)global.STATUS.OTHER_ERROR) != 0)
                    result = global.STATUS_STR_OTHER_ERROR;
                if ((type & (int)global.STATUS.PAPER) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_PAPER_JAM;
                }
                if ((type & (int)global.STATUS.COVER) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_HEAD_OPEN;
                }
                if ((type & (int)global.STATUS.ROLLSENS) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_PAPER_END;
                }
                if ((type & (int)global.STATUS.DRAWWAIT) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_WAIT_DRAWING;
                }
                if ((type & (int)global.STATUS.NEAREND) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_NEAR_END;
                }
                if ((type & (int)global.STATUS.WAIT) != 0)
                {
                    if (result != "")
                        result += "+";
                    result += global.STATUS_STR_OFFLINE;
                }
            }

            return result;
        }

        /// <summary>
        /// Worker loop for one slot, run until thread_state for the slot goes false. A pass runs
        /// while process_flg is true. It does an optional refresh, then reads the status: over
        /// serial for a local port, through driver helpers otherwise. It pushes changes to the
        /// driver, decides mail and log output, sleeps about 250 ms, may send an auto-response, and
        /// collects garbage past a memory threshold.
        /// </summary>
        private void background_working_process(int proc_no)
        {
            // status carries the latest reading across passes. pre_status and old_status hold the
            // previous pass's value, but old_status is overwritten from the driver at the start of
            // each pass on which a printer is named.
            uint status = 0, pre_status, old_status;
            bool rcv_flag = false;
            long pre_memory, current_memory;

            // Set by GetStatus_SK1 for remote SK1 printers; while it is above 0, a near-end or
            // zero reading is held back instead of being pushed.
            int get_stat_retry_num = 0;
            bool change = false;
            int auto_response_cnt = 0;
            string mail_status_message = "";
            // Starts null while the message starts empty, so with logging on, the first pass with
            // a printer named logs the normal text once.
            string old_mail_status_message = null;

            // The threshold is fixed here and never raised: memory at start plus 100000 bytes.
            // Whenever the heap estimate is above it, a full collection runs at the end of that
            // pass.
            pre_memory = System.GC.GetTotalMemory(false);
            pre_memory += 100000;  // 初期使用メモリに100KB足した値がしきい値。

            // Tells stop_background that this worker has entered its loop.
            global.thread_alive[proc_no] = true;
            pre_status = old_status = 0;
            while (global.thread_state[proc_no])
            {
                if (global.process_flg)
                {
                    // プリンター情報の更新
                    // Once after the lists were loaded: the port name, the online state and the
                    // version data of this slot.
                    if (global.update_flag[proc_no])
                    {
                        // Runs only on passes where OnStart or start_process has raised the flag;
                        // the flag is cleared at the end of the pass.
                        printer_list_update(proc_no, global.regist_num);
                    }
                    // A null name skips all status work, but the sleep, auto-response and memory
                    // steps still run. An empty name, as blanked in OnStart, is not null and goes
                    // through.
                    if (global.printer_list[proc_no] != null)
                    {
                        bool send_err = false;
                        bool send_online = false;

                        // ドライバからのステータスを取得する
                        PrinterData.GetStatus_Driver(global.printer_list[proc_no], ref old_status);

                        // プリンターが有効か判断する
                        if (PrinterData.CheckPrinterOnline(global.printer_list[proc_no]))
                        {
                            // オンラインコマンドの受信ステータス強制OFF
                            uint stat = 0;
                            // If the driver still shows the WAIT bit while the printer is online,
                            // the driver status is reset to 0, so an offline mark from an earlier
                            // pass does not stay.
                            PrinterData.GetStatus_Driver(global.printer_list[proc_no], ref stat);
                            if ((stat & (uint)global.STATUS.WAIT) != 0)
                            {
                                PrinterData.SetStatusPrinter(global.printer_list[proc_no], 0);
                            }

                            // Runs on the offline-to-online transition, including a printer first
                            // found online by this worker. Status history is reset, version data
                            // reread, and online actions queued.
                            if (global.online_list[proc_no] == false)
                            {
                                old_status = 0;

                                global.actfordriver_version[proc_no] = PrinterData.ResetLM(proc_no, global.printer_list[proc_no], global.type_list[proc_no],
                                                        out global.current_version_str[proc_no], out global.current_version[proc_no],
                                                        out global.current_fw_type[proc_no]);

                                // プリンタ起動時の設定情報のダウンロード
                                if (global.Init[proc_no].Initialize == 2 && global.Init[proc_no].InitFile != "")
                                {
                                    // The init file is sent only when Initialize is exactly 2 and
                                    // a file name is set.
                                    PrinterData.SendFileToPrinter(global.printer_list[proc_no], global.Init[proc_no].InitFile);
                                }

                                // 通知設定データ：起動時
                                if ((global.MailInit[proc_no].Flag & 128) != 0)
                                {
                                    // Mail flag bit 128 requests a mail when the printer comes
                                    // online; it is sent after the status work below.
                                    send_online = true;
                                }

                                // 履歴出力：オンライン時
                                if (global.Init[proc_no].Log != 0)
                                {
                                    // With logging on, the online event is logged at once,
                                    // separately from the status-change log at the end of the
                                    // pass.
                                    FileData.LogOut(global.printer_list[proc_no], global.STATUS_STR_ONLINE);
                                }
                            }

                            // ローカルの場合、COMポート受信データからステータスを取得する
                            if (global.port_list[proc_no] == "127.0.0.1")
                            {
                                // SK1の場合
                                if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.SK1]))
                                {
                                    // Reads up to 32 bytes from the slot's serial port and scans a
                                    // sliding 4-byte window. A window counts as a status block
                                    // when each of its bytes passes its mask test. Read errors are
                                    // swallowed so the loop continues on the next pass.
                                    try
                                    {
                                        byte[] recv_buf = new byte[32];
                                        byte[] recv_data = new byte[4];
                                        int count = recv_buf.Length;

                                        // count goes in as the buffer size and comes back as the
                                        // number of bytes read; a read of 3 bytes or fewer is not
                                        // scanned.
                                        rcv_flag = SerialData.serial_port_read(proc_no, recv_buf, ref count);
                                        if (rcv_flag && (count > 4))
                                        {
                                            recv_data[0] = recv_buf[0];
                                            recv_data[1] = recv_buf[1];
                                            recv_data[2] = recv_buf[2];
                                            recv_data[3] = recv_buf[3];
                                        }

                                        if (rcv_flag && (count > 3))
                                        {
                                            for (int k = 0; k < count - 3; k++)
                                            {
                                                recv_data[0] = recv_buf[k + 0];
                                                recv_data[1] = recv_buf[k + 1];
                                                recv_data[2] = recv_buf[k + 2];
                                                recv_data[3] = recv_buf[k + 3];

                                                if (((recv_data[0] & 0x93) == 0x10) &&
                                                    ((recv_data[1] & 0x80) == 0x00) &&
                                                    ((recv_data[2] & 0x90) == 0x00) &&
                                                    ((recv_data[3] & 0xb0) == 0x00))
                                                {
                                                    // Tests run in a fixed priority and the first set
                                                    // bit wins, so a block yields a single status bit. A
                                                    // block that passes the mask test but hits none of
                                                    // these branches leaves status at its previous
                                                    // value, which is pushed again.
                                                    if ((recv_data[1] & 0x28) != 0)
                                                    {
                                                        status = (uint)global.STATUS.OTHER_ERROR;
                                                    }
                                                    else if ((recv_data[3] & 0x01) != 0)
                                                    {
                                                        status = (uint)global.STATUS.PAPER;
                                                    }
                                                    else if ((recv_data[0] & 0x20) != 0)
                                                    {
                                                        status = (uint)global.STATUS.COVER;
                                                    }
                                                    else if ((recv_data[2] & 0x03) != 0)
                                                    {
                                                        status = (uint)global.STATUS.ROLLSENS;
                                                    }
                                                    else if ((recv_data[3] & 0x02) != 0)
                                                    {
                                                        status = (uint)global.STATUS.DRAWWAIT;
                                                    }
                                                    else if ((recv_data[2] & 0x0c) != 0)
                                                    {
                                                        status = (uint)global.STATUS.NEAREND;
                                                    }
                                                    else if (((recv_data[1] & 0x40) != 0) &&
                                                             ((recv_data[0] & 0x08) != 0))
                                                    {
                                                        // The same bit pattern maps to OTHER_ERROR or to
                                                        // COVER depending on the actfordriver_version value
                                                        // that ResetLM returned.
                                                        if (global.actfordriver_version[proc_no])
                                                        {
                                                            status = (uint)global.STATUS.OTHER_ERROR;
                                                        }
                                                        else
                                                        {
                                                            status = (uint)global.STATUS.COVER;
                                                        }
                                                    }

                                                    // Skips past the matched block: with k at 0, k
                                                    // becomes 3 and the loop step makes it 4, so the
                                                    // next window starts right after this block.
                                                    k += 3;

                                                    PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);

                                                    // The value was already pushed here, so no separate
                                                    // push is queued.
                                                    change = false;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // AL/ALLSの場合
                                else if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.AL]))
                                {
                                    // The printer is polled only when its queue is empty. An
                                    // auto-response request is sent first, then the reply is read
                                    // from the serial port.
                                    int jobs = PrinterData.GetPrinterJobs(global.printer_list[proc_no]);
                                    if (jobs == 0)
                                    {
                                        PrinterData.SendAutoResponse(global.printer_list[proc_no], TableData.printer_type[(int)PRINTER_TYPE.AL]);

                                        try
                                        {
                                            byte[] recv_buf = new byte[32];
                                            byte[] recv_data = new byte[4];
                                            int count = recv_buf.Length;

                                            rcv_flag = SerialData.serial_port_read(proc_no, recv_buf, ref count);
                                            if (rcv_flag && (count > 8))
                                            {
                                                recv_data[0] = recv_buf[2];
                                                recv_data[1] = recv_buf[3];
                                                recv_data[2] = recv_buf[4];
                                                recv_data[3] = recv_buf[5];
                                            }

                                            // Frames are 8 bytes. Bytes 0 and 1 must be 0x10 and
                                            // 0x02, bytes 6 and 7 must be 0x10 and 0x03, and the
                                            // four bytes between are copied to recv_data. The loop
                                            // stops while k+7 is still inside the data read.
                                            if (rcv_flag && (count > 7))
                                            {
                                                for (int k = 0; k < count - 7; k++)
                                                {
                                                    recv_data[0] = recv_buf[k + 2];
                                                    recv_data[1] = recv_buf[k + 3];
                                                    recv_data[2] = recv_buf[k + 4];
                                                    recv_data[3] = recv_buf[k + 5];
                                                    if ((recv_buf[k + 0] == 0x10) &&
                                                        (recv_buf[k + 1] == 0x02) &&
                                                        (recv_buf[k + 6] == 0x10) &&
                                                        (recv_buf[k + 7] == 0x03))
                                                    {
                                                        // Unlike SK1, status restarts at 0 for each frame
                                                        // and several bits can combine. Example: 10 02 aa 31
                                                        // 31 bb 10 03 gives NEAREND plus NOT_AVAILABLE, and
                                                        // a second data byte above 0x33 gives OTHER_ERROR
                                                        // instead of NEAREND.
                                                        status = 0;

                                                        if (recv_data[1] == 0x31)
                                                        {
                                                            status |= (uint)global.STATUS.NEAREND;
                                                        }
                                                        if (recv_data[1] == 0x32)
                                                        {
                                                            status |= (uint)global.STATUS.ROLLSENS;
                                                        }
                                                        if (recv_data[1] == 0x33)
                                                        {
                                                            status |= (uint)global.STATUS.COVER;
                                                        }
                                                        if (recv_data[1] > 0x33)
                                                        {
                                                            status |= (uint)global.STATUS.OTHER_ERROR;
                                                        }
                                                        if (recv_data[2] == 0x31)
                                                        {
                                                            status |= (uint)global.STATUS.NOT_AVAILABLE;
                                                        }

                                                        // Skips the rest of this frame; with the loop step
                                                        // the next scan starts eight bytes on.
                                                        k += 7;

                                                        PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);

                                                        change = false;
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                // uTPの場合
                                else if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.uTP]))
                                {
                                    // Same empty-queue check and auto-response request as for AL,
                                    // after which each received byte is examined on its own.
                                    int jobs = PrinterData.GetPrinterJobs(global.printer_list[proc_no]);
                                    if (jobs == 0)
                                    {
                                        PrinterData.SendAutoResponse(global.printer_list[proc_no], TableData.printer_type[(int)PRINTER_TYPE.uTP]);

                                        byte[] recv_buf = new byte[32];
                                        byte[] recv_data = new byte[1];
                                        int count = recv_buf.Length;

                                        try
                                        {
                                            rcv_flag = SerialData.serial_port_read(proc_no, recv_buf, ref count);
                                            if (rcv_flag && (count > 0))
                                            {
                                                for (int k = 0; k < count; k++)
                                                {
                                                    recv_data[0] = recv_buf[k];

                                                    // A byte is a status byte when its top three bits
                                                    // are 011, and its low bits pick one status in
                                                    // priority order. Example: 0x62 has bit 0x02 set and
                                                    // no 0x0c bits, giving COVER; 0x60 gives 0, and that
                                                    // 0 is pushed too.
                                                    if ((recv_data[0] & 0xe0) == 0x60)
                                                    {
                                                        status = 0;

                                                        if ((recv_data[0] & 0x0c) != 0)
                                                        {
                                                            status |= (uint)global.STATUS.OTHER_ERROR;
                                                        }
                                                        else if ((recv_data[0] & 0x02) != 0)
                                                        {
                                                            status |= (uint)global.STATUS.COVER;
                                                        }
                                                        else if ((recv_data[0] & 0x01) != 0)
                                                        {
                                                            status |= (uint)global.STATUS.ROLLSENS;
                                                        }
                                                        PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);

                                                        change = false;

                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For a non-local port the status is read through the model's
                                // driver-side helper. A type matching none of the three names
                                // leaves rcv_flag and status as they were on the previous pass.
                                if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.SK1]))
                                {
                                    rcv_flag = PrinterData.GetStatus_SK1(global.printer_list[proc_no], global.actfordriver_version[proc_no],
                                                                          ref status, ref get_stat_retry_num);
                                }
                                else if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.AL]))
                                {
                                    rcv_flag = PrinterData.GetStatus_AL58(global.printer_list[proc_no], ref status);
                                }
                                else if (global.type_list[proc_no].Equals(TableData.printer_type[(int)PRINTER_TYPE.uTP]))
                                {
                                    rcv_flag = PrinterData.GetStatus_uTP(global.printer_list[proc_no], ref status);
                                }

                                // A new reading is pushed at once, unless the long-status deferral
                                // below holds it.
                                if (pre_status != status && get_stat_retry_num == 0)
                                {
                                    change = true;
                                }
                            }

                            // Pushes a change flagged by the remote comparison above, or by a
                            // long-status countdown that reached 0 on an earlier pass; an empty
                            // message is shown as the normal text.
                            if (change)
                            {
                                change = false;
                                PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);
                                global.current_status[proc_no] = StatusMessage((int)status);
                                if (global.current_status[proc_no] == "")
                                    global.current_status[proc_no] = global.STATUS_STR_NORMAL;
                            }

                            // Runs when a read succeeded and the reading differs from the driver
                            // status read at the top of this pass.
                            if (rcv_flag && (status != old_status))
                            {
                                bool long_status_wait = false;

                                // ロングステータス
                                if (get_stat_retry_num > 0)
                                {
                                    // During a countdown, a near-end or zero reading is held: the
                                    // counter drops by one and, on reaching 0, sets change so a
                                    // later pass pushes it. Any other reading is pushed at once
                                    // and cancels the countdown. Example: with a counter of 2 and
                                    // NEAREND, the reading is held this pass (1) and the next (0,
                                    // change set).
                                    if (((status & (uint)global.STATUS.NEAREND) != 0) || (status == 0))
                                    {
                                        get_stat_retry_num--;
                                        if (get_stat_retry_num == 0)
                                            change = true;
                                        long_status_wait = true;
                                    }
                                }

                                if (!long_status_wait)
                                {
                                    change = false;
                                    PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);
                                    get_stat_retry_num = 0;
                                    global.current_status[proc_no] = StatusMessage((int)status);
                                    if (global.current_status[proc_no] == "")
                                        global.current_status[proc_no] = global.STATUS_STR_NORMAL;
                                }

                                // The mail message is built from the full status, and
                                // current_status takes this raw text, which is empty when no named
                                // bit is set.
                                mail_status_message = StatusMessage((int)status);
                                global.current_status[proc_no] = mail_status_message;
                                try
                                {
                                    // Mail flag bits select which conditions send an error mail: 1
                                    // paper end, 2 near end, 4 jam, 8 cover, 16 drawing wait, 32
                                    // other error. Any single match sets send_err.
                                    if (((global.MailInit[proc_no].Flag & 1) != 0) && ((status & (uint)global.STATUS.ROLLSENS) != 0))
                                    {
                                        send_err = true;
                                    }
                                    if (((global.MailInit[proc_no].Flag & 2) != 0) && ((status & (uint)global.STATUS.NEAREND) != 0))
                                    {
                                        send_err = true;
                                    }
                                    if (((global.MailInit[proc_no].Flag & 4) != 0) && ((status & (uint)global.STATUS.PAPER) != 0))
                                    {
                                        send_err = true;
                                    }
                                    if (((global.MailInit[proc_no].Flag & 8) != 0) && ((status & (uint)global.STATUS.COVER) != 0))
                                    {
                                        send_err = true;
                                    }
                                    if (((global.MailInit[proc_no].Flag & 16) != 0) && ((status & (uint)global.STATUS.DRAWWAIT) != 0))
                                    {
                                        send_err = true;
                                    }
                                    if (((global.MailInit[proc_no].Flag & 32) != 0) && ((status & (uint)global.STATUS.OTHER_ERROR) != 0))
                                    {
                                        send_err = true;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else if (get_stat_retry_num > 0)
                            {
                                // The countdown also advances, under the same hold rule, when the
                                // read failed or the reading equals the driver status.
                                if (((status & (uint)global.STATUS.NEAREND) != 0) || (status == 0))
                                {
                                    get_stat_retry_num--;
                                    if (get_stat_retry_num == 0)
                                    {
                                        change = true;
                                    }
                                }
                            }

                            // Both history values take this reading, and the slot is marked
                            // online, so the transition block runs again only after an offline
                            // period.
                            pre_status = old_status = status;
                            global.online_list[proc_no] = true;
                        }
                        // プリンターが無効の場合
                        else
                        {
                            // Only the first offline pass after being online marks the driver
                            // status WAIT and may send the offline mail, flag bit 64; later
                            // offline passes change nothing but the online flag.
                            if (global.online_list[proc_no] == true)
                            {
                                // ステータスをオフラインにする。
                                status = (uint)global.STATUS.WAIT;
                                PrinterData.SetStatusPrinter(global.printer_list[proc_no], (int)status);
                                global.current_status[proc_no] = StatusMessage((int)status);
                                if (global.current_status[proc_no] == "")
                                    global.current_status[proc_no] = global.STATUS_STR_NORMAL;

                                // 通知設定データ：オフライン
                                if (((global.MailInit[proc_no].Flag & 64) != 0) && ((status & (uint)global.STATUS.WAIT) != 0))
                                {
                                    send_err = true;
                                    mail_status_message = StatusMessage((int)status);
                                }
                            }
                            global.online_list[proc_no] = false;
                        }

                        // メール送信
                        if (send_online)
                        {
                            // Online and error mails can both go out in the same pass, each with
                            // the slot's mail settings.
                            MailData.mail_send(global.MailInit[proc_no].From,
                                global.MailInit[proc_no].To,
                                global.printer_list[proc_no],
                                global.STATUS_STR_ONLINE,
                                global.MailInit[proc_no].Smtp,
                                global.MailInit[proc_no].Port,
                                global.MailInit[proc_no].Id,
                                global.MailInit[proc_no].Pass);
                        }
                        if (send_err)
                        {
                            MailData.mail_send(global.MailInit[proc_no].From,
                                global.MailInit[proc_no].To,
                                global.printer_list[proc_no],
                                mail_status_message,
                                global.MailInit[proc_no].Smtp,
                                global.MailInit[proc_no].Port,
                                global.MailInit[proc_no].Id,
                                global.MailInit[proc_no].Pass);
                        }

                        // ステータス超過印字履歴出力
                        if (global.Init[proc_no].Log != 0)
                        {
                            // A log line is written only when the message text changes from the
                            // last one logged; a null or empty message is logged as the normal
                            // text.
                            if (mail_status_message != old_mail_status_message)
                            {
                                string log_str = null;
                                if ((mail_status_message == "") || (mail_status_message == null))
                                    log_str = global.STATUS_STR_NORMAL;
                                else
                                    log_str = mail_status_message;
                                FileData.LogOut(global.printer_list[proc_no], log_str);
                                old_mail_status_message = mail_status_message;
                            }
                        }
                    }

                    // Cleared even when the slot has no printer, so each raise of the flag causes
                    // exactly one refresh.
                    global.update_flag[proc_no] = false;
                    // Five 50 ms sleeps give about 250 ms between passes, plus the time the I/O
                    // above takes.
                    for (int k = 0; k < 5; k++)
                    {
                        System.Threading.Thread.Sleep(50);
                    }

                    // 自動応答プリンタの場合、2周期に1回自動応答データを出力する
                    if (global.proc_AutoResponseOutputFlag)
                    {
                        if (global.printer_list[proc_no] != null)
                        {
                            if (auto_response_cnt == 0)
                            {
                                int jobs = PrinterData.GetPrinterJobs(global.printer_list[proc_no]);
                                if (jobs == 0)
                                {
                                    PrinterData.SendAutoResponse(global.printer_list[proc_no], global.type_list[proc_no]);
                                }
                            }
                            // Masking with 1 makes the counter alternate 0, 1, 0, 1, so the
                            // auto-response goes out on every other pass, and only when no jobs
                            // are queued.
                            auto_response_cnt++;
                            auto_response_cnt = auto_response_cnt & (2 - 1);
                        }
                    }

                    // Because the threshold is never raised, once the heap stays above it a
                    // collection runs on every pass.
                    current_memory = System.GC.GetTotalMemory(false);
                    if (current_memory > pre_memory)
                    {
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                    }
                }
                else
                {
                    // While process_flg is false the worker idles in 250 ms steps and still exits
                    // as soon as thread_state is cleared.
                    System.Threading.Thread.Sleep(250);
                }
            }
            // Lets stop_background see that the loop has ended.
            global.thread_alive[proc_no] = false;
        }

        /// <summary>
        /// Each handler binds one worker to a fixed slot number, the same mapping start_background
        /// uses.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(0);
        }

        private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(1);
        }

        private void backgroundWorker3_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(2);
        }

        private void backgroundWorker4_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(3);
        }

        private void backgroundWorker5_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(4);
        }

        private void backgroundWorker6_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(5);
        }

        private void backgroundWorker7_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(6);
        }

        private void backgroundWorker8_DoWork(object sender, DoWorkEventArgs e)
        {
            background_working_process(7);
        }

        /// <summary>
        /// components stays null in this class, so only the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Creates the eight workers and wires each DoWork event to its slot handler; the
        /// constructor runs this, so it always happens before start_background is called.
        /// </summary>
        private void InitializeComponent()
        {
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker2 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker3 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker4 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker5 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker6 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker7 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker8 = new System.ComponentModel.BackgroundWorker();

            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker2.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker2_DoWork);
            this.backgroundWorker3.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker3_DoWork);
            this.backgroundWorker4.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker4_DoWork);
            this.backgroundWorker5.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker5_DoWork);
            this.backgroundWorker6.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker6_DoWork);
            this.backgroundWorker7.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker7_DoWork);
            this.backgroundWorker8.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker8_DoWork);
            //
            // Service
            //
            this.ServiceName = "Service";
        }
        #endregion
    }
}
