/*
 * Holds the service's process-wide state and two helpers that use it. The static class global
 * keeps parallel arrays of eight entries, so one index from 0 to 7 selects a printer's name, port,
 * serial settings, thread flags, firmware version, status and setting structs across all of them.
 * Initialize fills the localized status texts from SelectLang and must run after SelectLang is
 * set. MailData sends one mail through SmtpClient, choosing SSL and login by port. NetworkData,
 * started for one index, listens on a loopback TCP port, passes every byte a local client sends to
 * SerialData.serial_port_write for that index, and SendResponse returns a reply on the same
 * connection.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

using System.Net;
using System.Net.Sockets;

namespace PrinterStatusService
{
    /// <summary>
    /// Every member is static and shared by all threads. Each array is created with eight entries
    /// and never resized, so an index of 8 or more throws IndexOutOfRangeException.
    /// </summary>
    public static class global
    {
        /// <summary>
        /// Compared exactly with "ja-JP"; null or any other culture name selects the English texts.
        /// </summary>
        public static string SelectLang;
        /// <summary>
        /// Until this runs, every STATUS_STR_ field is null. It must be run again after SelectLang
        /// changes, because the texts are copied rather than looked up each time.
        /// </summary>
        public static void Initialize()
        {
            if (SelectLang == "ja-JP")
            {
                STATUS_STR_ONLINE = "オンライン";
                STATUS_STR_OFFLINE = "オフライン";
                STATUS_STR_OTHER_ERROR = "ハードウェアエラー";
                STATUS_STR_PAPER_END = "用紙切れ";
                STATUS_STR_PAPER_JAM = "用紙ジャム";
                STATUS_STR_HEAD_OPEN = "カバーオープン";
                STATUS_STR_WAIT_DRAWING = "用紙抜き取り待ち";
                STATUS_STR_NEAR_END = "用紙ニアエンド";
                STATUS_STR_NORMAL = "正常";

            }
            else
            {
                STATUS_STR_ONLINE = "Online";
                STATUS_STR_OFFLINE = "Offline";
                STATUS_STR_OTHER_ERROR = "Hardware error";
                STATUS_STR_PAPER_END = "No paper";
                STATUS_STR_PAPER_JAM = "Paper jam/Paper Corse out";
                STATUS_STR_HEAD_OPEN = "Open cover";
                STATUS_STR_WAIT_DRAWING = "Paper is not taken";
                STATUS_STR_NEAR_END = "Paper low";
                STATUS_STR_NORMAL = "Normal";
            }
        }


        public static int regist_num = 0;
        /// <summary>
        /// Index i in each per-printer array refers to the same printer; NetworkData.Start(no), for
        /// example, reads printer_list[no] and tcp_port_list[no] together.
        /// </summary>
        public static string[] printer_list = new string[8];
        public static string[] port_list = new string[8];
        public static bool[] online_list = new bool[8];
        public static string[] type_list = new string[8];
        public static long[] error_counter_list = new long[8];
        public static string[] MAIL_INIFILE_NAME = new string[8];
        public static string[] INIFILE_NAME = new string[8];
        public static string[] INIDIR_NAME = new string[8];
        public static string[] WORK_FILE_NAME = new string[8];

        public static bool[] thread_state = new bool[8];
        public static bool[] thread_alive = new bool[8];

        public static bool[] update_flag = new bool[8];
        public static string[] current_version_str = new string[8];
        public static int[] current_version = new int[8];
        public static int[] current_fw_type = new int[8];
        public static bool[] actfordriver_version = new bool[8];
        public static string[] current_status = new string[8];

        public static string REMOTE_INIFILE_NAME;
        public static string InstallDir;

        /// <summary>
        /// These flags all start false; this file only declares them.
        /// </summary>
        public static bool process_flg = false;

        public static bool proc_LongStatusFlag = false;
        public static bool proc_MultiStatusFlag = false;
        public static bool proc_AutoResponseOutputFlag = false;

        /// <summary>
        /// Starts at 0; this file does not read or change it.
        /// </summary>
        public static int proc_SpoolerCheckTime = 0;       // 印刷ジョブチェック時間

        /// <summary>
        /// Starts as eight null references, one per printer index.
        /// </summary>
        public static SerialPort[] serial_port = new SerialPort[8];
        /// <summary>
        /// A value of -1 for an index makes NetworkData.Start skip the listener thread for that
        /// printer.
        /// </summary>
        public static int[] tcp_port_list = new int[8];
        public static string[] serial_port_list = new string[8];
        public static int[] baud_rate_list = new int[8];

        /// <summary>
        /// The spooler's PRINTER_STATUS bits the decoders report.
        /// </summary>
        public enum STATUS
        {
            /// <summary>
            /// Each value is a single distinct bit, so one status word can carry several conditions
            /// at once. Test a condition with a bitwise AND, as in (status &amp; (int)STATUS.PAPER)
            /// != 0.
            /// </summary>
            OTHER_ERROR = 0x00100000,
            PAPER = 0x00000008,
            COVER = 0x00400000,
            ROLLSENS = 0x00000010,
            DRAWWAIT = 0x00000800,
            NEAREND = 0x00000040,
            NOT_AVAILABLE = 0x00020000,
            WAIT = 0x00000080
        }

        /// <summary>
        /// These stay null until Initialize has run.
        /// </summary>
        public static string STATUS_STR_ONLINE;
        public static string STATUS_STR_OFFLINE;
        public static string STATUS_STR_OTHER_ERROR;
        public static string STATUS_STR_PAPER_END;
        public static string STATUS_STR_PAPER_JAM;
        public static string STATUS_STR_HEAD_OPEN;
        public static string STATUS_STR_WAIT_DRAWING;
        public static string STATUS_STR_NEAR_END;
        public static string STATUS_STR_NORMAL;

        /// <summary>
        /// One printer's setting block, kept per index in Init. Its Remove value matches the type
        /// argument that JournalRemove and LogRemove accept.
        /// </summary>
        public struct InitData
        {
            public int Initialize;    // ターミナル初期化の使用(0：使用しない、1：使用する)
            public int Density;       // 印刷コントラスト(0：HIGH、1：MID、2：LOW)
            public int Paper;         // ペーパーエンド検知(0：検知しない、1：検知する)
            public int Width;         // 印字幅(0：58mm、1：80mm)
            public int Reverse;       // 逆さ状態で印刷する(0：使用しない、1：使用する)
            public int Compress;      // 印刷時の文字縦パターンを短くする(0：使用しない、1：使用する)
            public int WaterMark;     // 印刷時に透かしを入れる(0：使用しない、1：使用する)
            public int Journal;       // ジャーナル機能(0：使用しない、1：使用する)
            public int Autores;       // 自動応答モード(0：使用しない、1：使用する)
            public int First;         // ドキュメント単位でカットする(0：使用しない、1：使用する)
            public int Reduction;     // 印字文字数を24,32で印刷する(0：使用しない、1：使用する)
            public int Drawer;        // カットコマンド使用時の動作(0：ペーパーカットのみ、1：ペーパーカット＆ドロワOpen)
            public int Saving;        // 印字を行間を縮めて印刷する(0：使用しない、1：使用する)
            public int Log;           // 印刷ログを取る(0：使用しない、1：使用する)
            public int Remove;        // ログ,ジャーナルの保存期間(0：永久保存、1：１週間保存、2：１ヶ月保存、3：１年間保存)
            public int Type;          // フォントタイプ(0:A-14*24、1:A-17*25)
            public string InitFile;  // 自動応答ファイル名
            public int PresenterTimeout;    // プレゼンタタイムアウト時間
            public int PresenterMode;       // プレゼンタモード
            public int HalfTone;            // ハーフトーン音声文字対応
            public int Threshold;           // 二値化閾値

            /// <summary>
            /// 構造体初期化
            /// </summary>
            /// <param name="_Initialize">ターミナル初期化の使用(0：使用しない、1：使用する)</param>
            /// <param name="_Density">印刷コントラスト(0：HIGH、1：MID、2：LOW)</param>
            /// <param name="_Paper">ペーパーエンド検知(0：検知しない、1：検知する)</param>
            /// <param name="_Width">印字幅(0：58mm、1：80mm)</param>
            /// <param name="_Reverse">逆さ状態で印刷する(0：使用しない、1：使用する)</param>
            /// <param name="_Compress">印刷時の文字縦パターンを短くする(0：使用しない、1：使用する)</param>
            /// <param name="_WaterMark">印刷時に透かしを入れる(0：使用しない、1：使用する)</param>
            /// <param name="_Journal">ジャーナル機能(0：使用しない、1：使用する)</param>
            /// <param name="_Autores">自動応答モード(0：使用しない、1：使用する)</param>
            /// <param name="_First">ドキュメント単位でカットする(0：使用しない、1：使用する)</param>
            /// <param name="_Reduction">印字文字数を24,32で印刷する(0：使用しない、1：使用する)</param>
            /// <param name="_Drawer">カットコマンド使用時の動作(0：ペーパーカットのみ、1：ペーパーカット＆ドロワOpen)</param>
            /// <param name="_Saving">印字を行間を縮めて印刷する(0：使用しない、1：使用する)</param>
            /// <param name="_Log">印刷ログを取る(0：使用しない、1：使用する)</param>
            /// <param name="_Remove">ログ,ジャーナルの保存期間(0：永久保存、1：１週間保存、2：１ヶ月保存、3：１年間保存)</param>
            /// <param name="_Type">フォントタイプ(0:A-14*24、1:A-17*25)</param>
            /// <param name="_InitFile">自動応答ファイル名</param>
            /// <param name="_PresenterTimeout">プレゼンタタイムアウト時間</param>
            /// <param name="_PresenterMode">プレゼンタモード</param>
            public InitData(
                int _Initialize,	// ターミナル初期化の使用(0：使用しない、1：使用する)
                int _Density,   	// 印刷コントラスト(0：HIGH、1：MID、2：LOW)
                int _Paper,	        // ペーパーエンド検知(0：検知しない、1：検知する)
                int _Width,         // 印字幅(0：58mm、1：80mm)
                int _Reverse,       // 逆さ状態で印刷する(0：使用しない、1：使用する)
                int _Compress,	    // 印刷時の文字縦パターンを短くする(0：使用しない、1：使用する)
                int _WaterMark,     // 印刷時に透かしを入れる(0：使用しない、1：使用する)
                int _Journal,	    // ジャーナル機能(0：使用しない、1：使用する)
                int _Autores,	    // 自動応答モード(0：使用しない、1：使用する)
                int _First,	        // ドキュメント単位でカットする(0：使用しない、1：使用する)
                int _Reduction,	    // 印字文字数を24,32で印刷する(0：使用しない、1：使用する)
                int _Drawer,	    // カットコマンド使用時の動作(0：ペーパーカットのみ、1：ペーパーカット＆ドロワOpen)
                int _Saving,	    // 印字を行間を縮めて印刷する(0：使用しない、1：使用する)
                int _Log,	        // 印刷ログを取る(0：使用しない、1：使用する)
                int _Remove,	    // ログ,ジャーナルの保存期間(0：永久保存、1：１週間保存、2：１ヶ月保存、3：１年間保存)
                int _Type,      	// フォントタイプ(0:A-14*24、1:A-17*25)
                string _InitFile, // 自動応答ファイル名
                int _PresenterTimeout,
                int _PresenterMode,
                int _HalfTone,	    // ハーフトーン音声文字対応
                int _Threshold	    // 二値化闘値


            )
            {
                // Each argument is copied into the field of the same name; this struct does no
                // checks or range limits.
                Initialize = _Initialize;
                Density = _Density;
                Paper = _Paper;
                Width = _Width;
                Reverse = _Reverse;
                Compress = _Compress;
                WaterMark = _WaterMark;
                Journal = _Journal;
                Autores = _Autores;
                First = _First;
                Reduction = _Reduction;
                Drawer = _Drawer;
                Saving = _Saving;
                Log = _Log;
                Remove = _Remove;
                Type = _Type;
                InitFile = _InitFile;
                PresenterTimeout = _PresenterTimeout;
                PresenterMode = _PresenterMode;
                HalfTone = _HalfTone;
                Threshold = _Threshold;

            }
        }

        /// <summary>
        /// Eight identical default blocks, one per printer index. In argument order, the 11th
        /// argument sets Reduction to 100 and the 17th sets an empty InitFile. The last four set
        /// PresenterTimeout 4, PresenterMode 0, HalfTone 0 and Threshold 4. Remove is 0, so by
        /// default nothing is pruned.
        /// </summary>
        public static InitData[] Init = new InitData[]
        {
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
                new InitData(0, 2, 0, 2, 0, 0, 0, 0, 1, 0, 100, 0, 0, 0, 0, 0, "",4,0,0,4 ),
        };


        /// <summary>
        /// Because data is an array, copying a MacroData copies only the reference, and the copies
        /// share and change the same array.
        /// </summary>
        public struct MacroData
        {
            public int num;
            public int size;
            public int[] data;

            /// <summary>
            /// The array holds size entries, all zero, and num starts at 0.
            /// </summary>
            public MacroData(int _size)
            {
                size = _size;
                num = 0;
                data = new int[size];
                for (int i = 0; i < size; i++)
                {
                    data[i] = 0;
                }
            }
        }

        /// <summary>
        /// Four 12-entry buffers shared by all printers; unlike Init, they are not kept per index.
        /// </summary>
        public static MacroData DocStart = new MacroData(12);
        public static MacroData DocEnd = new MacroData(12);
        public static MacroData JobStart = new MacroData(12);
        public static MacroData JobEnd = new MacroData(12);

        /* ラインプリンタ用データ */
        public struct RemoteInitData
        {
            public int Command;
            public int Timeout;

            public RemoteInitData(int _Command, int _Timeout)
            {
                Command = _Command;
                Timeout = _Timeout;
            }
        }

        /// <summary>
        /// socket_read_length reads Timeout in milliseconds, so the default of 10 means it waits
        /// just over 10 ms for data.
        /// </summary>
        public static RemoteInitData RemoteInit = new RemoteInitData(0, 10);

        /* メール送信用データ */
        public struct MailInitData
        {
            public string Smtp;
            public int Port;
            public string From;
            public string To;
            public string Id;
            public string Pass;
            public int Flag;


            /// <summary>
            /// Copies each argument unchanged; the password is kept as a plain string field.
            /// </summary>
            public MailInitData(string _Smtp, int _Port, string _From, string _To, string _Id, string _Pass,
                int _Flag)
            {
                Smtp = _Smtp;
                Port = _Port;
                From = _From;
                To = _To;
                Id = _Id;
                Pass = _Pass;
                Flag = _Flag;
            }
        }

        /// <summary>
        /// メール送信の設定状態を格納しておく。
        /// </summary>
        public static MailInitData[] MailInit = new MailInitData[]
        {
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
                new MailInitData("", 25, "", "", "", "",0 ),
        };
    }

      /// <summary>
      /// The certificate callback accepts a server certificate only when SslPolicyErrors is None,
      /// so a name mismatch or a broken chain fails the SSL connection.
      /// </summary>
      class MailData
    {
        /// <summary>
        /// サーバー証明書を検証するためのコールバックメソッド
        /// </summary>
        /// <param name="sender">イベントソース</param>
        /// <param name="certificate">検証対象の証明書</param>
        /// <param name="chain">検証対象の証明書のチェーン情報</param>
        /// <param name="sslPolicyErrors">エラーの関連情報</param>
        /// <returns>サーバー証明書を使用して SSL 接続しない場合は false。それ以外の場合は true。</returns>
        private static bool OnRemoteCertificateValidationCallback(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            /* 証明書にエラーが無い場合のみ true */
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one plain-text mail from send_name to recv_name. Every exception is swallowed, so
        /// the caller cannot tell whether the mail was sent.
        /// </summary>
        public static void mail_send(string send_name, string recv_name, string title, string message, string host, int port, string id, string pass)
        {
            
            // The certificate check is set on ServicePointManager, which is process-wide. It
            // therefore also applies to later SSL connections that go through that manager, not
            // only to this client.
            try
            {

                /// サーバー証明書の検証で使用するメソッドを SmtpClient に提供
                System.Net.ServicePointManager.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;


                System.Net.Mail.SmtpClient sc = new System.Net.Mail.SmtpClient();
                //--メールサーバの設定
                sc.Host = host;

                sc.Port = port;

                sc.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
//                SMTP の配送方式に Network を設定 は送信方法がメール送信となる
                if (port == 25)
                {
                    // Port 25 sends without SSL or login. Any other port, such as 587, turns on
                    // SSL and logs in with id and pass.
                    sc.EnableSsl = false;
                }
                else
                {
                    sc.EnableSsl = true;
                    sc.Credentials = new NetworkCredential(id, pass);
                }

                sc.Send(send_name, recv_name, title, message);

                sc.Dispose();

            }
            catch
            {

            }

        }
    }

    /// <summary>
    /// One instance serves one printer index. Start launches a worker thread that forwards local
    /// TCP data to the serial port, and Stop or the finalizer ends it.
    /// </summary>
    public class NetworkData
    {
        /// <summary>受信するバイトデータのバッファ</summary>
        private const int BUFFER_SIZE = 1024;

        /// <summary>受信するバイトデータのキュー数</summary>
        private const int MAX_QUEUE_LENG = 10;

        /// <summary>受信EncodingのUTF8属性</summary>
        public Encoding Encoding { get => _Encoding; set => _Encoding = value; }

        /// <summary>受信Encoding</summary>
        private Encoding _Encoding = Encoding.UTF8;

        /// <summary>
        /// newSocket holds the current listener's socket so Stop can close it. client holds the
        /// accepted connection, which the worker thread and SendResponse both use.
        /// </summary>
        System.Net.Sockets.Socket newSocket = null;
        System.Net.Sockets.Socket client = null;

        Thread thread;

        /// <summary>
        /// The printer index into the global arrays, set by Start.
        /// </summary>
        int rec_no;

        /// <summary>受信データのバッファ</summary>
        public class SocketBuffer
        {
            /// <summary>受信ソケット</summary>
            public Socket Connection;

            /// <summary>受信データ</summary>
            public byte[] Buffer = new byte[BUFFER_SIZE];
        }

        /// <summary>非同期処理のコールバック</summary>
        private delegate void BeginAcceptDelegate(Socket listener);

        /// <summary>
        /// Nothing runs until Start is called with a printer index.
        /// </summary>
        public NetworkData()
        {

        }

        public void Start(int no)
        {
            rec_no = no;
            try
            {
                if (PrinterData.GetPortName(global.printer_list[rec_no]) == "127.0.0.1")
                {
                    if(global.tcp_port_list[rec_no] != -1)
                    {
                        thread = new Thread(this.worker_cmd);
                        thread.Start();
                    }
                    else
                    {
                        thread = null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also runs from the finalizer, so it ignores every exception. Aborting the thread ends the
        /// endless loop in worker_cmd; closing its listener and connection ends a wait in them.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (thread.IsAlive)
                {
                    thread.Abort();
                }
                if (client != null) client.Close();
                if (newSocket != null) newSocket.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// デストラクタ
        /// </summary>
        ~NetworkData()
        {
            /* リスナー停止 */
            Stop();
        }

        /// <summary>
        /// 受信データがあるかを確認
        /// </summary>
        /// <param name="client">実行対象のクライアント</param>
        /// <returns>受信データ数</returns>
        private int socket_read_length(System.Net.Sockets.Socket client)
        {
            //受信可能なバイト数
            var result = 0;

            // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds, compared with
            // RemoteInit.Timeout. Returns the available byte count, or 0 once the timeout passes
            // with nothing to read. Thread.Sleep(0) only yields, so the loop keeps the thread busy
            // while waiting.
            var NowTime = DateTime.Now;
            var OldTime = NowTime.Ticks;

            while (true)
            {
                if (client.Available > 0)
                {
                    result = client.Available;
                    break;
                }

                NowTime = DateTime.Now;
                var NewTime = NowTime.Ticks;
                if ((NewTime - OldTime) / 10000L > global.RemoteInit.Timeout) break;
                Thread.Sleep(0);
            }
            return result;
        }

        /// <summary>
        /// 指定したバイト数受信する
        /// </summary>
        /// <param name="client">実行対象のクライアント</param>
        /// <param name="buffer">受信バッファ</param>
        /// <param name="length">受信バイト数</param>
        /// <returns>受信したバイト数（受信できなかった場合は0）</returns>
        private int socket_read_bytes(System.Net.Sockets.Socket client, ref byte[] buffer, int length)
        {
            // Returns 0 at once when nothing is available, with no waiting; otherwise it receives
            // up to length bytes. length must not exceed the buffer size, and any socket exception
            // also yields 0.
            int ret;
            int result = 0;

            try
            {
                //受信可能なデータがあれば処理する。
                //無ければ即時戻り。（結果０）
                ret = client.Available;
                if (ret > 0)
                {
                    //指定したバイト数まで受信する
                    ret = client.Receive(buffer, length, System.Net.Sockets.SocketFlags.None);
                    if (ret > 0) result = ret;
                }
            }
            catch
            {
                result = 0;
            }

            return (result);
        }


        /// <summary>
        /// 可能であれば受信する
        /// </summary>
        /// <param name="client">実行対象のクライアント</param>
        /// <param name="buffer">受信バッファ</param>
        /// <returns>受信データ数</returns>
        private int socket_read_bytes(System.Net.Sockets.Socket client, ref byte[] buffer)
        {
            // Reads up to the full buffer length through the overload above.
            int result = 0;

            //受信データがあるかを確認
            //受信データがあれば・・・
            result = socket_read_bytes(client, ref buffer, buffer.Length);

            return result;
        }


        /// <summary>
        /// データ受信処理
        /// </summary>
        /// <param name="client">実行対象のクライアント</param>
        /// <param name="length">受信データ数</param>
        /// <returns>受信データ</returns>
        private string socket_read_string(System.Net.Sockets.Socket client, int length)
        {
            // The buffer is BUFFER_SIZE (1024) bytes, so length must not exceed 1024.
            byte[] buffer = new byte[BUFFER_SIZE];
            string result = "";
            int ret = 0;
            //受信データがあるかを確認
            //受信データがあれば・・・
            ret = socket_read_bytes(client, ref buffer, length);

            if (ret > 0)
            {
                // ASCII decoding turns each byte above 0x7F into '?'.
                result = System.Text.Encoding.ASCII.GetString(buffer, 0, ret);
            }

            return result;
        }


        /// <summary>
        /// データ受信処理
        /// </summary>
        /// <param name="client">実行対象のクライアント</param>
        /// <returns>受信データ</returns>
        private string socket_read_string(System.Net.Sockets.Socket client)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            string result = "";
            int ret = 0;
            //受信データがあるかを確認
            //受信データがあれば・・・
            ret = socket_read_bytes(client, ref buffer);

            if (ret > 0)
            {
                result = System.Text.Encoding.ASCII.GetString(buffer, 0, ret);
            }

            return result;
        }


        

        private void worker_cmd()
        {
            int tcp_port;
            tcp_port = global.tcp_port_list[rec_no];
            while (true)
            {
                /* TCPリスナー生成 */
                System.Net.IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), tcp_port);
                System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(ep);
               
                /* TCP開始 */
                listener.Start(0);
                // Kept so Stop can close the listener and end the blocking accept below.
                newSocket = listener.Server;

                /* 接続受付 */
                TcpClient tcp_client = listener.AcceptTcpClient();
                // Kept so SendResponse can reply on this connection and Stop can close it.
                client = tcp_client.Client;

                /* 接続確認 */
                if (tcp_client.Connected)
                {
                    // Listening stops once a client is connected, so no second client is accepted
                    // until this one ends and the loop builds a new listener on the same port.
                    listener.Stop();

                    NetworkStream netstream = tcp_client.GetStream();

                    if (netstream.CanRead)
                    {
                        /* 送られてきたデータにより処理を変える */
                        byte[] resByte = new byte[BUFFER_SIZE];
                        int rec_length = 0;
                        try
                        {

                            /* データを受け取る */
                            do
                            {
                                // Read blocks until at least one byte arrives and returns 0 when
                                // the peer closes. Each chunk of up to 1024 bytes goes straight to
                                // the serial port. The loop stops when the peer closes, and the
                                // connection is then closed.
                                rec_length = netstream.Read(resByte, 0, resByte.Length);

                                // Both branches make the same call, so a full or partial chunk is
                                // forwarded the same way.
                                if (rec_length < resByte.Length)
                                {
                                    /* 最後のデータだった場合 */
                                    SerialData.serial_port_write(rec_no, resByte, rec_length);
                                }
                                else
                                {
                                    SerialData.serial_port_write(rec_no, resByte, rec_length);
                                }
                            } while (rec_length > 0);
                        }
                        catch 
                        {
                        }
                    }
                    /* 切断処理 */
                    tcp_client.Close();
                    // The loop then goes back to build a new listener and wait for the next
                    // client.
                    tcp_client = null;
                }
            }
        }


        /// <summary>
        /// 応答処理
        /// </summary>
        /// <param name="responseData">応答データ</param>
        public void SendResponse(byte[] responseData)
        {
            // Allows one reply per connection. The finally block closes and clears client even
            // when sending fails, so later calls do nothing until the worker accepts a new
            // connection.
            if (client != null)
            {
                try
                {
                    //送信
                    try
                    {
                        client.Send(responseData, responseData.Length, System.Net.Sockets.SocketFlags.None);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    client.Close();
                    client = null;
                }
            }
        }
    }
}
