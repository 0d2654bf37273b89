/*
 * Loads the service's text settings files into memory. One UTF-8 file gives four status values and
 * up to eight printer name/type pairs, returned through ref parameters. Several Shift_JIS
 * key=value files have their values written straight into fields of the shared global object,
 * usually in the slot for proc_no. Every loader reads the whole file into one byte array, decodes
 * it, splits it on '\n' and parses it line by line, and numeric values that Int32.Parse rejects
 * become 0. The key=value loaders stop at the first line that does not split into exactly two
 * parts on '='. They return the file length in bytes, or -1 when the file cannot be opened or is
 * not read in full.
 */
using System;
using System.Text;
using System.IO;

/***********************************************
 *  ConfigData                                 *
 ***********************************************/
namespace PrinterStatusService 
{
    /// <summary>
    /// Static-only holder for the loaders. It keeps no state of its own: results go to ref
    /// parameters or to fields of global.
    /// </summary>
    class ConfigData
    {
        /**********************************************
         *    pss_ini.iniの読み込み                   *
         **********************************************/
        public static int pss_ini_file_load(string file, ref string[] printer, 
                                              ref string[] lm_type, ref int long_status,
                                              ref int multi_status, ref int autoresponse,
                                              ref int spooler_check_time)
        {
            // Returns how many printer entries were stored in printer and lm_type, starting at
            // index 0, while the four status values come back through ref. On any failure it
            // returns the count reached so far, so the caller cannot tell a missing file from one
            // with no valid printer lines.
            FileStream ini;
            int size;
            int r;
            byte[] data;
            int idx;
            // Serves as both the return value and the next free slot in printer and lm_type. It
            // grows by one only for each accepted printer line.
            int printer_count = 0;
            string inif;


            // ファイルを開く
            try
            {
                // If opening fails, the method returns 0 before the four status ref values are
                // touched, so they keep whatever the caller passed in.
                ini = new FileStream(file, FileMode.Open, FileAccess.Read);
                // The whole file is read into a single buffer of this size, and the cast to int
                // assumes its length fits in an int.
                size = (int)ini.Length;
                data = new Byte[size];
            }
            catch (Exception)
            {
                return (printer_count);
            }

            try
            {
                // A single Read must deliver the whole file. A shorter count is treated as failure
                // and returns 0.
                r = ini.Read(data, 0, size);
                if (size != r)
                {
                    return (printer_count);
                }
                ini.Dispose();
            }
            catch
            {
                return (printer_count);
            }

            // Decoded as UTF-8, unlike the Shift_JIS files read by the other loaders in this
            // class.
            inif = Encoding.GetEncoding("utf-8").GetString(data);

            // 改行ごとに分割
            string[] lines = inif.Split('\n');

            try
            {
                // The status values are cleared only after the file has been read. A first line
                // with the wrong field count leaves all four at 0. A parse failure keeps the
                // values parsed before it and leaves the rest at 0.
                long_status = 0;
                multi_status = 0;
                autoresponse = 0;
                spooler_check_time = 0;

                for (idx = 0; idx < 9; idx++)
                {
                    if (idx == 0)
                    {
                        // コンマとキャリッジリターンごとに分割
                        string[] pss_str = lines[idx].Split(new Char[] { ',', '\r' });
                        // Splitting on '\r' as well as ',' leaves a trailing empty field on CRLF
                        // lines. For example, "1,0,1,30\r" gives 5 fields, with the last one
                        // empty. The same line without '\r', as in an LF-only file or a final line
                        // with no line break, gives only 4 fields and is ignored. The menu writes a
                        // fifth value, the printing status, which the service has no use for:
                        // "1,0,1,30,2\r" gives 6 fields, of which the first four are read.
                        if (pss_str.Length == 5 || pss_str.Length == 6)
                        {
                            // Int32.Parse accepts surrounding white space but throws on any other
                            // text, including an empty field as in "1,,1,30\r". That throw skips
                            // every printer line, so the method returns 0.
                            long_status = Int32.Parse(pss_str[0]);
                            multi_status = Int32.Parse(pss_str[1]);
                            autoresponse = Int32.Parse(pss_str[2]);
                            spooler_check_time = Int32.Parse(pss_str[3]);
                        }
                    }
                    else
                    {
                        // コンマとキャリッジリターンごとに分割
                        string[] printer_str = lines[idx].Split(new Char[] { ',', '\r' });
                        // A printer line must give exactly three fields: name, type and the empty
                        // field after '\r', as in "P1,T1\r". A line without '\r' gives two fields
                        // and a name containing a comma gives four. Both are skipped without using
                        // a slot, so the printers after them move up.
                        if (printer_str.Length == 3)
                        {
                            // printer and lm_type must each have room for printer_count + 1
                            // entries. If they do not, the index throws and the catch returns the
                            // count reached so far.
                            printer[printer_count] = printer_str[0];
                            lm_type[printer_count] = printer_str[1];
                            printer_count++;
                        }
                    }
                }
                return (printer_count);
            }
            catch
            {
                // Any parse or index failure inside the loop ends here. Values already written to
                // the ref parameters and arrays stay as they are.
                return (printer_count);
            }
        }


        /**********************************************
         *    \inis\stfソフト名称.ini の読み込み      *
         **********************************************/
        public static int ini_file_load(int proc_no, string file)
        {
            // Loads one Shift_JIS key=value file into the global.Init slot for proc_no and into
            // the serial, baud and TCP port lists at the same index. It also fills the four shared
            // macro tables. Keys absent from the file leave earlier values untouched.
            FileStream ini;
            int size;
            int len;
            int r;
            byte[] data;
            int idx;
            int data_int;
            string[] doc_start_list;
            string inif;
            string[] doc_end_list;
            string[] job_start_list;
            string[] job_end_list;


            // ファイルを開く
            try
            {
                // Only opening is guarded here. Unlike in pss_ini_file_load, the Read below is
                // outside any try, so an I/O error there reaches the caller.
                ini = new FileStream(file, FileMode.Open, FileAccess.Read);
                size = (int)ini.Length;
                data = new Byte[size];
            }
            catch (Exception)
            {
                return (-1);
            }

            r = ini.Read(data, 0, size);
            if (size != r)
            {
                return (-1);
            }
            // The byte length is the success value. An empty file returns 0 and sets nothing,
            // because its only line has no '='.
            len = size;
            ini.Dispose();

            // Keys and values are decoded as Shift_JIS, so a file saved in another encoding can
            // garble non-ASCII values such as paths.
            inif = Encoding.GetEncoding("shift_jis").GetString(data);

            // 改行ごとに分割
            string[] lines = inif.Split('\n');

            foreach (string s in lines)
            {
                // イコールごとに分割
                string[] key_value = s.Split('=');

                // The first line without exactly one '=' ends the whole loop, not just that line.
                // A blank line, a section header, a value that itself contains '=', or the empty
                // string after the final line break all stop parsing, so keys below such a line
                // are never read.
                if (key_value.Length != 2)
                {
                    break;
                }

                // The whole text before '=' must match the key, so spaces around a key prevent a
                // match. Values keep a trailing '\r' on CRLF files, which Int32.Parse accepts as
                // white space.
                if (key_value[0].CompareTo("initialize") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        // Every numeric key follows this pattern: text that Int32.Parse rejects
                        // stores 0 rather than keeping the earlier value.
                        data_int = 0;
                    }
                    // global.Init, serial_port_list, baud_rate_list and tcp_port_list are all
                    // indexed by proc_no. An index outside an array throws out of this method,
                    // since the loop has no try.
                    global.Init[proc_no].Initialize = data_int;
                }

                // "initialize" and "paper" are separate if statements, while "width" starts an
                // else-if chain. Each line has one key, so at most one branch runs either way.
                if (key_value[0].CompareTo("paper") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Paper = data_int;
                }

                if (key_value[0].CompareTo("width") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Width = data_int;
                }
                else if (key_value[0].CompareTo("reverse") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Reverse = data_int;
                }
                else if (key_value[0].CompareTo("density") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Density = data_int;
                }
                else if (key_value[0].CompareTo("compress") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Compress = data_int;
                }
                else if (key_value[0].CompareTo("watermark") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].WaterMark = data_int;
                }

                else if (key_value[0].CompareTo("journal") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Journal = data_int;
                }

                else if (key_value[0].CompareTo("autores") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Autores = data_int;
                }

                else if (key_value[0].CompareTo("first") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].First = data_int;
                }

                else if (key_value[0].CompareTo("saving") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Saving = data_int;
                }

                else if (key_value[0].CompareTo("log") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Log = data_int;
                }

                else if (key_value[0].CompareTo("remove") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Remove = data_int;
                }

                else if (key_value[0].CompareTo("type") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].Type = data_int;
                }
                
                
                else if (key_value[0].CompareTo("initfile") == 0)
                {
                    if (key_value.Length != 2)
                    {
                        global.Init[proc_no].InitFile = "";
                    }
                    else
                    {
                        // The path is stored as text, without trimming, so a CRLF file leaves a
                        // trailing '\r' on it.
                        global.Init[proc_no].InitFile = key_value[1];
                    }
                }
                else if (key_value[0].CompareTo("timeout") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    // "timeout" and "mode" are stored in PresenterTimeout and PresenterMode, not
                    // in fields named after the key.
                    global.Init[proc_no].PresenterTimeout = data_int;
                }
                else if (key_value[0].CompareTo("serial_port") == 0)
                {
                    // Kept as raw text without parsing, with a trailing '\r' on CRLF files.
                    global.serial_port_list[proc_no] = key_value[1];
                }
                else if (key_value[0].CompareTo("baud_rate") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.baud_rate_list[proc_no] = data_int;
                }
                else if (key_value[0].CompareTo("tcp_port") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.tcp_port_list[proc_no] = data_int;
                }
                else if (key_value[0].CompareTo("mode") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.Init[proc_no].PresenterMode = data_int;
                }
                else if (key_value[0].CompareTo("docstartmacro") == 0)
                {
                    // コンマごとに分割
                    doc_start_list = key_value[1].Split(',');

                    // Each macro key clears its table before parsing, so a later line with the
                    // same key replaces the earlier values rather than adding to them. DocStart,
                    // DocEnd, JobStart and JobEnd are not indexed by proc_no, so any later load
                    // that has these keys overwrites them for every slot.
                    global.DocStart.num = 0;
                    for (idx = 0; idx < 12; idx++)
                    {
                        global.DocStart.data[idx] = 0;
                    }

                    // More than 13 entries (a count plus 12 values) breaks out of the whole
                    // foreach, not just this key. The table stays cleared and every later line in
                    // the file is skipped.
                    if ((doc_start_list.Length == 0) || (doc_start_list.Length > 13))
                    {
                        break;
                    }

                    for (idx = 0; idx < doc_start_list.Length; idx++)
                    {
                        try
                        {
                            data_int = Int32.Parse(doc_start_list[idx]);
                        }
                        catch (Exception)
                        {
                            data_int = 0;
                        }
                        if (idx == 0)
                        {
                            // The first entry becomes num as written, not the count of values that
                            // follow. For "docstartmacro=3,27,64,10", num is 3 and data[0] to
                            // data[2] are 27, 64 and 10, with data[3] to data[11] left at 0. An
                            // entry that fails to parse stores 0 in its slot.
                            global.DocStart.num = data_int;
                        }
                        else
                        {
                            global.DocStart.data[idx - 1] = data_int;
                        }
                    }
                }
                else if (key_value[0].CompareTo("docendmacro") == 0)
                {
                    // コンマごとに分割
                    doc_end_list = key_value[1].Split(',');

                    // Same layout and limits as docstartmacro: a count first, then up to 12
                    // values, with the table cleared first.
                    global.DocEnd.num = 0;
                    for (idx = 0; idx < 12; idx++)
                    {
                        global.DocEnd.data[idx] = 0;
                    }

                    if ((doc_end_list.Length == 0) || (doc_end_list.Length > 13))
                    {
                        break;
                    }

                    for (idx = 0; idx < doc_end_list.Length; idx++)
                    {
                        try
                        {
                            data_int = Int32.Parse(doc_end_list[idx]);
                        }
                        catch (Exception)
                        {
                            data_int = 0;
                        }
                        if (idx == 0)
                        {
                            global.DocEnd.num = data_int;
                        }
                        else
                        {
                            global.DocEnd.data[idx - 1] = data_int;
                        }
                    }
                }
                else if (key_value[0].CompareTo("jobstartmacro") == 0)
                {
                    // コンマごとに分割
                    job_start_list = key_value[1].Split(',');

                    // Same layout and limits as docstartmacro, written into JobStart.
                    global.JobStart.num = 0;
                    for (idx = 0; idx < 12; idx++)
                    {
                        global.JobStart.data[idx] = 0;
                    }

                    if ((job_start_list.Length == 0) || (job_start_list.Length > 13))
                    {
                        break;
                    }

                    for (idx = 0; idx < job_start_list.Length; idx++)
                    {
                        try
                        {
                            data_int = Int32.Parse(job_start_list[idx]);
                        }
                        catch (Exception)
                        {
                            data_int = 0;
                        }
                        if (idx == 0)
                        {
                            global.JobStart.num = data_int;
                        }
                        else
                        {
                            global.JobStart.data[idx - 1] = data_int;
                        }
                    }
                }
                else if (key_value[0].CompareTo("jobendmacro") == 0)
                {
                    // コンマごとに分割
                    job_end_list = key_value[1].Split(',');

                    // Same layout and limits as docstartmacro, written into JobEnd.
                    global.JobEnd.num = 0;
                    for (idx = 0; idx < 12; idx++)
                    {
                        global.JobEnd.data[idx] = 0;
                    }

                    if ((job_end_list.Length == 0) || (job_end_list.Length > 13))
                    {
                        break;
                    }

                    for (idx = 0; idx < job_end_list.Length; idx++)
                    {
                        try
                        {
                            data_int = Int32.Parse(job_end_list[idx]);
                        }
                        catch (Exception)
                        {
                            data_int = 0;
                        }
                        if (idx == 0)
                        {
                            global.JobEnd.num = data_int;
                        }
                        else
                        {
                            global.JobEnd.data[idx - 1] = data_int;
                        }
                    }
                }
            }

            // Returns the file length in bytes, whether or not any key was recognised and even if
            // a malformed line stopped the loop early.
            return (len);

          }


        /**********************************************
         * REMOTE_SERVICE.INI の読み込み          *
         **********************************************/
        public static int remote_ini_file_load(string file)
        {
            // Reads the Shift_JIS remote settings file into global.RemoteInit, using only
            // "command" and "timeout". The same one-'='-per-line stopping rule as in ini_file_load
            // applies.
            FileStream ini;
            int size;
            int len;
            int r;
            byte[] data;
            int data_int;

            try
            {
                ini = new FileStream(file, FileMode.Open, FileAccess.Read);
                size = (int)ini.Length;
                data = new Byte[size];
            }
            catch (Exception)
            {
                return (-1);
            }

            // As in ini_file_load, the Read is outside the try, so an I/O error while reading
            // reaches the caller.
            r = ini.Read(data, 0, size);
            if (size != r)
            {
                return (-1);
            }
            len = size;
            ini.Dispose();

            string inif = Encoding.GetEncoding("shift_jis").GetString(data);

            // 改行ごとに分割
            string[] lines = inif.Split('\n');

            foreach (string s in lines)
            {
                // イコールごとに分割
                string[] key_value = s.Split('=');

                if (key_value.Length != 2)
                {
                    // A blank line, including the one after a final line break, ends the loop
                    // here.
                    break;
                }

                // Unknown keys match neither branch and are skipped without stopping the loop.
                if (key_value[0].CompareTo("command") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    // A value that Int32.Parse rejects stores 0.
                    global.RemoteInit.Command = data_int;
                }

                if (key_value[0].CompareTo("timeout") == 0)
                {
                    try
                    {
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.RemoteInit.Timeout = data_int;
                }
            }
            // Returns the byte length of the file, or -1 from the early exits above.
            return (len);
        }


        /**********************************************
                 * remote stf's INIFILEの読み込み         *
                 **********************************************/
        private static string GetRemoteInifile()
        {
            // Returns global.REMOTE_INIFILE_NAME as it stands; nothing is read from disk.
            string inifilename = null;
            inifilename = global.REMOTE_INIFILE_NAME;
            return (inifilename);
        }

        /**********************************************
         * MAIL.INI の読み込み          *
         **********************************************/
        public static int mail_ini_file_load(int proc_no, string file)
        {
            // Reads the Shift_JIS mail settings file into global.MailInit[proc_no], keeping text
            // values raw and parsing port and flag as integers. It returns the file length in
            // bytes, or -1 when opening fails or the read is short.
            FileStream ini;
            int size;
            int len;
            int r;
            byte[] data;
            int data_int;

            try
            {
                ini = new FileStream(file, FileMode.Open, FileAccess.Read);
                size = (int)ini.Length;
                data = new Byte[size];
            }
            catch (Exception)
            {
                return (-1);
            }

            r = ini.Read(data, 0, size);
            if (size != r)
            {
                return (-1);
            }
            len = size;
            ini.Dispose();

            string inif = Encoding.GetEncoding("shift_jis").GetString(data);

            // 改行ごとに分割
            string[] lines = inif.Split('\n');

            foreach (string s in lines)
            {
                // イコールごとに分割
                string[] key_value = s.Split('=');

                // A value containing '=' splits into more than two parts and ends the load, so a
                // password or address with '=' in it stops every later key from being read.
                if (key_value.Length != 2)
                {
                    break;
                }

                // String values are stored without trimming, so on CRLF files smtp, from, to, id
                // and pass keep a trailing '\r'.
                if (key_value[0].CompareTo("smtp") == 0)
                {
                    // SMTPサーバの名前情報
                    global.MailInit[proc_no].Smtp = key_value[1];
                }
                if (key_value[0].CompareTo("port") == 0)
                {
                    // SMTPサーバのポート番号情報
                    try
                    {
                        // An unparsable port stores 0.
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.MailInit[proc_no].Port = data_int;
                }
                if (key_value[0].CompareTo("from") == 0)
                {
                    // Fromアドレス情報
                    global.MailInit[proc_no].From = key_value[1];
                }
                if (key_value[0].CompareTo("to") == 0)
                {
                    // Toアドレス情報
                    global.MailInit[proc_no].To = key_value[1];
                }
                if (key_value[0].CompareTo("id") == 0)
                {
                    // ユーザーID情報
                    global.MailInit[proc_no].Id = key_value[1];
                }
                if (key_value[0].CompareTo("pass") == 0)
                {
                    // ユーザーパスワード情報
                    global.MailInit[proc_no].Pass = key_value[1];
                }
                if (key_value[0].CompareTo("flag") == 0)
                {
                    // flag情報
                    try
                    {
                        // An unparsable flag stores 0.
                        data_int = Int32.Parse(key_value[1]);
                    }
                    catch (Exception)
                    {
                        data_int = 0;
                    }
                    global.MailInit[proc_no].Flag = data_int;
                }
            }
            // The byte length is returned even when the loop stopped at a malformed line.
            return (len);
        }

        /**********************************************
 * mail stf's INIFILEの読み込み           *
 **********************************************/
        private static string GetMailInifile(int proc_no)
        {
            // Returns the MAIL_INIFILE_NAME entry for proc_no. proc_no must be a valid index
            // there, or the indexer throws.
            string inifilename = null;
            inifilename = global.MAIL_INIFILE_NAME[proc_no];
            return (inifilename);
        }
    }
}
