/*
 * Reads and writes the PrinterStatusService INI file, whose first line holds comma-separated
 * status settings and whose following lines each hold a printer name and its type. The loader
 * fills caller-supplied arrays and ref values and returns how many printers it accepted. The saver
 * writes a file in the same layout with CR LF line endings, so the loader's split on '\n' leaves a
 * trailing '\r' that it then splits off as an extra empty field.
 */
using System;
using System.IO;

namespace PrinterStatusMenu
{
    //ファイル入出力プロパティ
    class ConfigData
    {
        //PrinterStatusServiceのINIファイル読み込み
        public static int pss_ini_file_load(string file,
                                     ref string[] printer,
									 ref string[] lm_type,
									 ref int long_status,
                                     ref int multi_status,
                                     ref int autoresponse,
                                     ref int spooler_check_time,
                                     ref int printing_status)
        {
            FileStream fs;
            int siz;
            int read_siz;
            byte[] buf;
            string[] lines;
            int i;
            int printer_count = 0;

            //1%取得バージョン対応のために拡張

            //open file
            try{
                // If the file cannot be opened, 0 is returned and every ref value is left exactly
                // as the caller passed it.
                fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                siz = (int)fs.Length;
                buf = new byte[siz];
            }
            catch (Exception)
            {
                return printer_count;
            }
            try{
                //read file
                read_siz = fs.Read(buf, 0, siz);
                // A short read is treated as failure and returns 0 before any output is reset.
                if(siz != read_siz)
                {
                    return printer_count;
                }
                fs.Dispose();
            }
            catch
            {
                return printer_count;
            }
            try
            {
                //INI to lines
                lines = System.Text.Encoding.GetEncoding("utf-8").GetString(buf).Split('\n');
                // data init 
                long_status = 0;
                multi_status = 0;
                autoresponse = 0;
                spooler_check_time = 0;
                printing_status = 0;

                // Only the header and the next REGIST_MAX lines are examined. A file with fewer
                // lines makes lines[i] throw, and the catch below returns the printers counted so
                // far.
                for (i = 0; i < 1 + define.REGIST_MAX; i++)
                {
                    if (i == 0)
                    {
                        // For a header written as "1,0,1,30,2\r", the split gives six fields with
                        // an empty last one, so printing_status is read. For "1,0,1,30\r" it gives
                        // five fields and printing_status stays 0.
                        string[] fields = lines[i].Split(',', '\r');
                        if (fields.Length == 5)
                        {
                            long_status = int.Parse(fields[0]);
                            multi_status = int.Parse(fields[1]);
                            autoresponse = int.Parse(fields[2]);
                            spooler_check_time = int.Parse(fields[3]);
                        }
                        else if (fields.Length == 6)
                        {
                            long_status = int.Parse(fields[0]);
                            multi_status = int.Parse(fields[1]);
                            autoresponse = int.Parse(fields[2]);
                            spooler_check_time = int.Parse(fields[3]);
                            printing_status = int.Parse(fields[4]);
                        }
                    }
                    else
                    {
                        string[] fields = lines[i].Split(',', '\r');
                        // A saved printer line "P1,A\r" splits into three fields, the third empty.
                        // The count rises only for accepted lines, so printers are packed from
                        // index 0 even when blank lines sit between them.
                        if (fields.Length == 3 && fields[0]!="")
                        {
                            printer[printer_count] = fields[0];
                            lm_type[printer_count] = fields[1];
                            printer_count++;
                        }
                    }
                }
                // Ref values already parsed keep their values whether the method returns here or
                // from the catch below.
                return printer_count;
            }
            catch {
                return printer_count;
            }
        }

        //PrinterStatusMenuのINIファイル保存
        public static bool pss_ini_file_save(string file,
                                        string[] printer,
										string[] lm_type,
										int long_status,
                                        int multi_status,
                                        int autoresponse,
                                        int spooler_check_time,
                                        int printing_status)
        {
            FileStream fs;
            StreamWriter sw;
            //1%取得バージョン対応のために拡張

            //オープン
            try
            {
                // FileMode.Create truncates an existing file, so a failure partway through can
                // leave it partly written.
                fs = new FileStream(file, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(fs);
                // The loaders read CR LF lines wherever they run.
                sw.NewLine = "\r\n";
            }
            catch (Exception)
            {
                return false;
            }
            int i;
            try
            {
                //書込
                sw.WriteLine(long_status.ToString() + "," + multi_status.ToString() + "," + autoresponse.ToString() + "," + spooler_check_time.ToString() + "," + printing_status.ToString());
                // The header always carries all five values, so the loader reads printing_status
                // back. lm_type must be at least as long as printer.
                for (i = 0; i < printer.Length; i++)
                {
                    // Empty names are skipped, so unused slots leave no blank lines for the
                    // loader.
                    if (printer[i] != "")
                    {
                        sw.WriteLine(printer[i] + "," + lm_type[i]);
                    }
                }

                //クローズ
                sw.Close();
                fs.Close();
                return true;
            }
            catch {
                return false;
            }
        }
    }
}
