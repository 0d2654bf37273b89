/*
 * Turns firmware image files into one continuous string of hexadecimal digits, and writes and
 * prunes dated log and journal files. MotAnalize reads Motorola S-records, HexAnalize reads Intel
 * HEX records and BinAnalize reads raw bytes. Each of the three clears the caller's StringBuilder
 * first and appends two hex characters per data byte. Each marks a reached end with a trailing 'i'
 * and returns whether that end was found. LogOut and DebugOut append time-stamped lines to one
 * file per day. JournalRemove and LogRemove delete journal folders and log files whose yyyyMMdd
 * name falls before a cutoff of one week, one month or one year ago.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net.Sockets;

namespace PrinterStatusService
{
    /// <summary>
    /// FILEデータに纏わる静的クラス
    /// </summary>
    public static class FileData
    {

        /// <summary>
        /// モトローラーSアルゴリズムでＨＥＸ解析を行う。
        /// </summary>
        /// <param name="FileName">解析したいファイルの名前</param>
        /// <param name="outstr">解析結果の文字列</param>
        /// <param name="comment">ファイルコメント</param>
        /// <returns>
        /// エンドシンボルがあるか否か
        /// true  : エンドシンボルあり
        /// false : エンドシンボル無し
        /// </returns>
        public static bool MotAnalize(string FileName, StringBuilder outstr, out string comment)
        {
            // OldStr, OldLen and OldAddr hold the previous S3 record. Its data is written only
            // once the next record's address is known, so gaps can be filled; an OldAddr of -1
            // means no record is held yet.
            string InStr, OldStr = "", StrD = "", AddrS;
            int Addr, OldAddr = -1;
            int i, j, OldLen = 0, Len;
            bool  EndFlg = false;
            comment = "";
            /* ファイルのオープン */

            StreamReader sr = new StreamReader(
                                    FileName,
                                    Encoding.GetEncoding("shift_jis"));
                
           // Clearing first means a result never mixes with the output of an earlier parse that
           // reused the same builder.
           outstr.Clear();
            /* モトローラーSのデータを入力する */
            while (sr.Peek() > -1)
            {
                InStr = sr.ReadLine(); // 一行分のデータを入力

                // A line shorter than six characters, or one not starting with 'S', ends the parse
                // with whatever was collected so far, so a blank line stops reading.
                if (InStr.Length < 6) break; // 適正データで無かったら
                if (InStr[0] != 'S') break;   // 適正データで無かったら

                // Only S3 (32-bit address), S7 and S0 records are handled; any other record type
                // reaches the final else and ends the parse.
                if (InStr[1] == '3') // S3レコードだったら
                {
                    /* バイナリデータ抽出 */
                    AddrS = InStr.Substring(2, 2); // アドレスからデータへの長さ
                    string AddrM;
                    AddrM = InStr.Substring(4, 8); // アドレス

                    Len = int.Parse(AddrS, System.Globalization.NumberStyles.HexNumber); // 16進数で長さを数値化
                    // The S3 count byte also covers the four address bytes and the checksum byte,
                    // so subtracting 5 leaves the data bytes. For example, a count of 0x15 = 21
                    // gives 16 data bytes.
                    Len -= 5;

                    Addr = int.Parse(AddrM, System.Globalization.NumberStyles.HexNumber);  // 16進数でアドレスを数値化

                    StrD = "";

                    // Data starts at character 12, after "S3" (2), the count (2) and the address
                    // (8). At two characters per byte, 16 data bytes copy 32 characters; the
                    // checksum after them is not taken.
                    for (i = 0; i < Len * 2; i++) StrD = StrD + InStr[12 + i];

                    /* 飛び飛びのアドレスのとき埋め合わせを行う */
                    if (OldAddr != -1)
                    {
                        /* 直前のデータとの差を割り出す */
                        int dif = Addr - OldAddr;

                        // The held previous record is written only now, so the output always
                        // trails the input by one record.
                        for (i = 0; i < OldLen * 2; i++)
                        {
                            outstr.Append(OldStr[i]);
                        }


                        // 直前のデータ分の差を削除する
                        dif -= OldLen;

                        // The bytes between the end of the previous record and this address are
                        // filled with 'F' pairs, that is 0xFF bytes. Example: previous record at
                        // 0x1000 with 16 bytes, this one at 0x1020, gives dif = 32 - 16 = 16 and
                        // 32 'F' characters. If this address is not past that end, dif is zero or
                        // negative and nothing is added.
                        for (i = 0; i < dif * 2; i++)
                        {
                            outstr.Append('F');
                        }
                    }

                    // This record becomes the held one; its data is written by the next S3 or by
                    // the S7.
                    OldLen = Len;
                    OldAddr = Addr;
                    OldStr = StrD;
                }
                else if (InStr[1] == '7') // S7レコードだったら
                {
                    // An S7 record flushes the held data, adds the 'i' end mark, sets the result
                    // and stops reading, so any lines after it are ignored.
                    for (i = 0; i < OldLen * 2; i++)
                    {
                        outstr.Append(OldStr[i]);
                    }
                    outstr.Append('i');
                    EndFlg = true;

                    break;
                }
                else if (InStr[1] == '0')
                {
                    /* コメント出力 */
                    AddrS = InStr.Substring(2, 2); // アドレスからデータへの長さ

                    // For S0 the count byte covers the two address bytes and the checksum, which
                    // the existing note below relies on when subtracting 3.
                    int len = int.Parse(AddrS, System.Globalization.NumberStyles.HexNumber);
                    // Takes every byte after the two address bytes except the final checksum and
                    // decodes it as Shift_JIS.
                    int comment_length = len - 3;

                    byte[] conmsg = new byte[comment_length];

                    for (j = 0; j < comment_length; j++)
                    {
                        // Comment bytes begin at character 8, after "S0", the count and the 16-bit
                        // address (4 characters). A count of 0x06 gives 3 bytes taken from
                        // characters 8 to 13.
                        AddrS = InStr.Substring(8 + (j * 2), 2);
                        Len = int.Parse(AddrS, System.Globalization.NumberStyles.HexNumber);
                        conmsg[j] = (byte)Len;
                    }

                    var sj = System.Text.Encoding.GetEncoding("Shift_JIS");
                    // Each S0 record overwrites comment, so the last one read before the parse
                    // ends is the one returned.
                    comment = sj.GetString(conmsg);
                }
                else
                {
                    // An unhandled record type ends the parse, and the result stays false unless
                    // S7 was already seen.
                    break;
                }
            }
            // ファイルを閉じる
            sr.Close();

            // True only when an S7 record was reached; a parse cut short by a bad line returns
            // false, with partial data left in outstr.
            return EndFlg;

        }

        /// <summary>
        /// インテルＨＥＸアルゴリズムでＨＥＸ解析を行う。
        /// </summary>
        /// <param name="FileName">解析したいファイルの名前</param>
        /// <param name="outstr">解析結果の文字列</param>
        /// <returns>
        /// エンドシンボルがあるか否か
        /// true  : エンドシンボルあり
        /// false : エンドシンボル無し
        /// </returns>
        public static bool HexAnalize(string FileName, StringBuilder outstr)
        {
            string InStr, StrD, AddrS, RecordS;
            int Len;
            int Record;
            bool EndFlg = false;
            bool StopFlg = false;

            StreamReader sr = new StreamReader(
                                    FileName,
                                    Encoding.GetEncoding("Shift_JIS"));

            outstr.Clear();
            /* インテルＨＥＸフォーマットのデータを入力していく */
            while (sr.Peek() > -1)
            {
                InStr = sr.ReadLine(); // 一行分のデータを入力

                // The shortest valid Intel HEX line is 11 characters: ':' plus count (2), address
                // (4), type (2) and checksum (2), with no data.
                if (InStr.Length < 11) break; // 適正データで無かったら
                if (InStr[0] != ':') break;   // 適正データで無かったら

                /* バイナリデータの長さを16進数から数値に直す */
                RecordS = InStr.Substring(1, 2);
                try
                {
                    // Convert.ToInt32 with base 16 throws on non-hex characters, and the catch
                    // ends the parse instead of failing. Next, the line must be exactly 11 + 2 ×
                    // count characters; for count 0x10 that is 43, so trailing spaces or short
                    // data also end the parse.
                    Len = Convert.ToInt32(RecordS, 16);
                }
                catch
                {

                    break;
                }

                // 規定以上のコードだったらはじく
                if (InStr.Length != (Len * 2) + 11) break;

                /* アドレスが16進数として読めるか確認する */
                AddrS = InStr.Substring(3,4);
                try
                {
                    // The address is parsed only to check that it is hex; the value is discarded.
                    // Data records are therefore joined in file order with no gap filling, unlike
                    // MotAnalize.
                    _ = Convert.ToInt32(AddrS, 16);
                }
                catch
                {
                    break;
                }

                /* レコードを16進数から整数にして返す */
                RecordS = InStr.Substring(7, 2);
                try
                {
                    Record = Convert.ToInt32(RecordS, 16);
                }
                catch
                {
                    break;
                }

                // Type 0 is data and type 1 is end of file. Types 2 to 5 (segment, start and
                // linear address records) are read past and change nothing. Any other type stops
                // the parse with a false result.
                switch (Record)
                {
                    /* データ */
                    case 0:
                        // Data begins at character 9, after ':', count, address and type; the two
                        // checksum characters after it are not read.
                        StrD = InStr.Substring(9, Len * 2); // データ部分を抜き出す
                        outstr.Append(StrD);
                        break;

                    /* エンドシンボル処理 */
                    case 1:
                        // The end record adds the 'i' mark and stops the loop through the check
                        // below, so any lines after it are ignored.
                        outstr.Append('i');
                        EndFlg = true;
                        break;

                    /* セグメント指定や拡張リニアアドレスなどの処理は未定義とする */
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        break;

                    /* 不明なレコードは解析を終了する */
                    default:
                        // An unknown record type stops the loop without the 'i' mark, and false is
                        // returned.
                        StopFlg = true;
                        break;
                }

                if (EndFlg || StopFlg) break;
            }
            // ファイルを閉じる
            sr.Close();

            return EndFlg;
        }

        /// <summary>
        /// BINアルゴリズムでＨＥＸ解析を行う。
        /// </summary>
        /// <param name="FileName">解析したいファイルの名前</param>
        /// <param name="outstr">解析結果の文字列</param>
        /// <returns>
        /// エンドシンボルがあるか否か
        /// true  : エンドシンボルあり
        /// false : エンドシンボル無し
        /// </returns>
        public static bool BinAnalize(string FileName, StringBuilder outstr)
        {
            bool EndFlg=false;
            // The whole file is loaded into one array of fs.Length bytes, so memory use grows with
            // the file size.
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read);

            /* バッファにファイルデータを読み込み */
            byte[] buf = new byte[fs.Length];
            fs.Read(buf,0,buf.Length);

            // ファイルを閉じる
            fs.Close();

            /* バイナリを16進数で見た場合に変換する */
            outstr.Clear();
            for (int i = 0; i < buf.Length; i++)
            {
                // "X2" gives two uppercase digits with a leading zero; byte 10 becomes "0A" and
                // byte 255 becomes "FF".
                string strbuf = buf[i].ToString("X2");
                outstr.Append(strbuf);
            }

            // ラインデータは１種しかないので、強制的に最後のデータとして登録する
            outstr.Append('i');
            // Raw binary has no end record, so the result is always true and the 'i' mark always
            // follows the data.
            EndFlg = true;
 
            return EndFlg;
        }

        /// <summary>
        /// Appends one line "HHmmss : msg" in Shift_JIS to
        /// InstallDir\Log\&lt;printer&gt;_yyyyMMdd.log, creating the folder when needed, so each
        /// printer gets a new file each day. This name form is what LogRemove splits apart. The
        /// method returns true whenever it returns; a file-system error surfaces as an exception
        /// from Directory or StreamWriter.
        /// </summary>
        public static bool LogOut(string printer,string msg)
        {
            string output_filename = global.InstallDir + "\\Log";
            System.DateTime dt = System.DateTime.Now;
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");

            string cDate = dt.ToString("yyyyMMdd");
            string cTime = dt.ToString("HHmmss");
            if (!Directory.Exists(output_filename))
            {
                /* ログファイルディレクトリが無い場合は作る */
                Directory.CreateDirectory(output_filename);
            }

            /* ファイル名を作成する */
            output_filename = output_filename + "\\" + printer + "_" +  cDate + ".log";

            /* ログファイルを開く */
            StreamWriter sw = new StreamWriter(
                output_filename,
                true,
                enc);

            /* ログファイルに書き込む */
            sw.WriteLine(cTime + " : " + msg); 

            /* ログファイルを閉じる */
            sw.Close();
            return true;
        }

        /// <summary>
        /// Deletes journal folders dated before a cutoff. Type 1 sets the cutoff one week back,
        /// type 2 one month and type 3 one year; any other type, including the "keep forever" value
        /// 0 of InitData.Remove, returns true and deletes nothing.
        /// </summary>
        public static bool JournalRemove(string printer,int type)
        {
            System.DateTime t = System.DateTime.Now;
            System.DateTime set = t;
            string journal_dir = global.InstallDir + printer +  "\\journal";
            int dirnum = 0;

            if(type == 3)      // 1年より前のデータを消去
            {
                set = t.AddYears(-1);
            }
            else if (type == 2) // 1ヶ月より前のデータを消去
            {
                set = t.AddMonths(-1);
            }
            else if (type == 1) // 1週間より前のデータを消去
            {
                set = t.AddDays(-7);
            }
            else
            {
                return true;
            }

            string cDate = set.ToString("yyyyMMdd");
            // A yyyyMMdd string read as an integer sorts in date order, so one integer comparison
            // tells whether a folder is older than the cutoff.
            int Date = int.Parse(cDate);

            if (!Directory.Exists(journal_dir)) return true;   // no journal yet
            // This takes folders at every depth below the journal folder, not only its direct
            // children.
            string[] dirs = Directory.GetDirectories(journal_dir, "*", SearchOption.AllDirectories);
            for(int i=0;i<dirs.Length;i++)
            {
                string[] parent = dirs[i].Split(Path.DirectorySeparatorChar);
                try
                {
                    // Only the last path segment is read as a number. A non-numeric name becomes
                    // 99999999, which is never below an eight-digit date, so such folders are
                    // kept.
                    dirnum = int.Parse(parent[parent.Length - 1]);
                }
                catch
                {
                    dirnum = 99999999;
                }

                if (dirnum < Date)
                {
                    try
                    {
                        string path_name = dirs[i];
                        // Deletion is recursive; the first failure returns false, and the
                        // remaining folders are not examined.
                        Directory.Delete(path_name,true);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Does what JournalRemove does, for *.log files under InstallDir + "Log" and with the same
        /// type meanings and cutoff, but deletes single files.
        /// </summary>
        public static bool LogRemove(int type)
        {

            System.DateTime t = System.DateTime.Now;
            System.DateTime set = t;
            string log_dir = global.InstallDir + "Log";
            int dirnum = 0;

            if(type == 3)      // 1年より前のデータを消去
            {
                set = t.AddYears(-1);
            }
            else if (type == 2) // 1ヶ月より前のデータを消去
            {
                set = t.AddMonths(-1);
            }
            else if (type == 1) // 1週間より前のデータを消去
            {
                set = t.AddDays(-7);
            }
            else
            {
                return true;
            }

            string cDate = set.ToString("yyyyMMdd");
            int Date = int.Parse(cDate);

            if (!Directory.Exists(log_dir)) return true;   // no log yet
            string[] files = Directory.GetFiles(log_dir, "*.log", SearchOption.AllDirectories);
            for(int i=0;i<files.Length;i++)
            {
                // The full path is split on '_' and '.'. Only exactly three parts are accepted:
                // the part before '_', the date and the extension, as in dir\name_yyyyMMdd.log.
                // Any other '_' or '.' anywhere in the path changes the count, and that file is
                // left alone.
                string[] parent = files[i].Split('_','.');
                if(parent.Length == 3)
                { 
                    try
                    {
                        // A date part that is not a number becomes 99999999, which is never below
                        // the cutoff, so that file is kept.
                        dirnum = int.Parse(parent[1]);
                    }
                    catch
                    {
                        dirnum = 99999999;
                    }

                    if (dirnum < Date)
                    {
                        try
                        {
                            string file_name = files[i];
                            // The first file that cannot be deleted returns false, and the
                            // remaining files are not examined.
                            File.Delete(file_name);
                        }
                        catch 
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Works like LogOut but writes to a fixed debug folder, one file per day named
        /// yyyyMMdd.txt with no printer name. It returns true whenever it returns.
        /// </summary>
        public static bool DebugOut(string msg)
        {
            string output_filename = @"C:\VelnerixService\Debug";
            System.DateTime dt = System.DateTime.Now;
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");

            string cDate = dt.ToString("yyyyMMdd");
            string cTime = dt.ToString("HHmmss");
            if (!Directory.Exists(output_filename))
            {
                /* ログファイルディレクトリが無い場合は作る */
                Directory.CreateDirectory(output_filename);
            }

            /* ファイル名を作成する */
            output_filename = output_filename + "\\" + cDate + ".txt";

            /* ログファイルを開く */
            StreamWriter sw = new StreamWriter(
                output_filename,
                true,
                enc);

            /* ログファイルに書き込む */
            sw.WriteLine(cTime + " : " + msg); 

            /* ログファイルを閉じる */
            sw.Close();
            return true;
        }
    }
}
