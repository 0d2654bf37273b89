/*
 * Runs a loopback-only TCP command server that lets a local client query printer state, upload a
 * work file, trigger a firmware update and set a shared processing flag. Start binds and listens,
 * then for type 0 starts worker_cmd on its own thread. That thread accepts one connection at a
 * time, reads a length byte and then a command frame, and dispatches on the command byte. Answers
 * go out either through SendResponse, which sends and then closes the connection, or through
 * direct sends that the loop's finally block closes. State comes from and goes to the shared
 * global tables, indexed by the printer number in the frame.
 */
using System.IO;
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;


namespace PrinterStatusService
{
	public class ServerData
	{

		// 定数宣言
		private const int BUFFER_SIZE = 128;
		/// <summary>
		/// Backlog passed to Listen: how many pending connections the OS may queue while the worker
		/// is busy with one client.
		/// </summary>
		private const int MAX_QUEUE_LENG = 10;

		// 内部変数宣言
		private Socket newSocket = null;
		/// <summary>
		/// The connection currently being served, shared by worker_cmd and SendResponse; null means
		/// no open connection.
		/// </summary>
		private Socket client = null;
		
		private Thread thread = null;
		

		/// <summary>
		/// Fixed three-byte reply that SendResponse sends after a command succeeds.
		/// </summary>
		private byte[] RES_OK = {0x4f, 0x4b, 0x00 };
		/// <summary>
		/// Fixed three-byte reply that SendResponse sends after a command fails.
		/// </summary>
		private byte[] RES_NG = {0x4E, 0x47, 0x00 };
		
		
		private static int server_port;
		
		public ServerData()
		{
		}

		public void Start( int type, int port )
		{
            server_port = port;
            try
            {
                //ソケット作成
                newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //タイムアウトを設定する
                newSocket.ReceiveTimeout = global.RemoteInit.Timeout;
                newSocket.SendTimeout = global.RemoteInit.Timeout;

                newSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));

                // キューの長さを指定
                newSocket.Listen(MAX_QUEUE_LENG);

                // Thread start
                if (type == 0)
                {
                    thread = new Thread(worker_cmd);
                    thread.Start();
                }
            }
            catch
            {
            }
        }
		
		/// <summary>
		/// Aborts the worker first so it stops touching client, then closes the client and the
		/// listener. Errors are ignored so that a partial setup can still be torn down.
		/// </summary>
		public void Stop(){
            try
            {
                if (thread != null && thread.IsAlive)
                {
                    thread.Abort();
                }

                if (client != null)
                {
                    client.Close();
                }
                if (newSocket != null)
                {
                    newSocket.Close();
                }
            }
            catch
            {
            }
        }
		
		/// <summary>
		/// Runs Stop on finalization, so a server that was never stopped still releases its
		/// sockets.
		/// </summary>
		~ServerData(){
			Stop();
		}


        private System.Text.Encoding _Encoding = System.Text.Encoding.UTF8;
        public System.Text.Encoding Encoding
        {
            get { return _Encoding; }
            set { _Encoding = value; }
        }

		/// <summary>
		/// Polls until the socket has bytes waiting and returns that count, or returns 0 once the
		/// global timeout passes. Ticks are 100 ns units, so dividing by 10000 gives milliseconds.
		/// With a 3000 ms timeout, the method gives up only after more than 3000 ms have passed
		/// with nothing available.
		/// </summary>
		private int socket_read_length( Socket client ){
			DateTime _nowTime = DateTime.Now;
			long _st = _nowTime.Ticks;
			int _length = 0;
			
			while(true)
			{
                if (client.Available > 0)
                {
                    _length = client.Available;
                    break;
                }
                _nowTime = DateTime.Now;
                long _ct = _nowTime.Ticks;
                if ((_ct - _st) / 10000 > global.RemoteInit.Timeout)
                {
                    break;
                }
                // Gives up the rest of the time slice instead of sleeping, so the wait stays
                // responsive but keeps the CPU busy.
                Thread.Sleep(0);
			}
			return _length;
			
		}
		
		/// <summary>
		/// Reads at most length bytes, and only if data is already waiting, so it never blocks on
		/// an empty socket. Returns 0 when nothing was available or Receive failed, and it may
		/// return fewer bytes than asked for.
		/// </summary>
		private int socket_read_bytes( Socket client , ref byte[] buffer, int length){
			
			int _available;
			int _length;
			int _size = 0;
			
			try{
				_available = client.Available;
				if( _available > 0 )
				{
					_length = client.Receive(buffer, length, SocketFlags.None);
					if( _length > 0 )
					{
						_size = _length;
						
					}
				}
			}catch{
				_size = 0;
			}
			return _size;
			
		}
		
		private int socket_read_bytes( Socket client , ref byte[] buffer ){
			
			int _size = 0;
			
			_size = socket_read_bytes( client, ref buffer, buffer.Length );
			
			return _size;
		}

		
		/// <summary>
		/// Receives up to length bytes and returns them as a string, or an empty string when
		/// nothing arrives. Encoding.ASCII here names the static member of System.Text.Encoding,
		/// not the Encoding property, so this decode is always ASCII.
		/// </summary>
		private string socket_read_string( Socket client, int length){

			byte[] _buff = new byte[BUFFER_SIZE];
			string _result = "";
			int _size = 0;
			
			_size = socket_read_bytes( client, ref _buff, length );

			if( _size > 0 )
			{
				_result = Encoding.ASCII.GetString( _buff, 0 , _size );
			}
			
			return _result;
		}
		
		private string socket_read_string( Socket client ){

			byte[] _buff = new byte[BUFFER_SIZE];
			string _result = "";
			int _size = 0;
			
			_size = socket_read_bytes( client, ref _buff );
			
			if( _size > 0 )
			{
				_result = Encoding.ASCII.GetString( _buff, 0 , _size );
			}
			
			return _result;
		}		
		
		
		
		/// <summary>
		/// Serves one connection at a time in an endless loop. The frame is a length byte N
		/// followed by N-1 bytes, where byte 0 is the command and byte 1 is the printer index. For
		/// example, a client sends 0x03 0x02 0x01: _length becomes 2, two bytes are read, and
		/// command 0x02 runs for printer 1.
		/// </summary>
		private void worker_cmd( ){


            while (true)
            {
                // 要求がくるまで待つ
                bool Result = newSocket.Poll(100, SelectMode.SelectRead);

                if (Result)
                {
                    try
                    {
                        //クライアントからの接続確認
                        client = newSocket.Accept();

                        int _length = 0;
                        int _size = 0;

                        byte[] _buff = new byte[BUFFER_SIZE];
                        byte[] _resdata = new byte[BUFFER_SIZE];


                        _length = 0;
                        _size = socket_read_length(client);
                        if (_size > 0)
                        {
                            _size = socket_read_bytes(client, ref _buff, 1);
                            if (_size > 0)
                            {
                                // The length byte counts itself, so one is subtracted to get the
                                // size of the remaining frame.
                                _length = _buff[0] - 1;
                            }
                        }
                        _size = socket_read_length(client);
                        if (_size > 0)
                        {
                            _size = socket_read_bytes(client, ref _resdata, _length);
                            // A short read, or a timeout that leaves _length at 0, skips every
                            // command, and the finally block then closes the connection without a
                            // reply.
                            if (_size == _length)
                            {

                                // ファームウェアアップデート
                                if (_resdata[0] == 0x00)
                                {
                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        // Uses the printer name, firmware type and work file that
                                        // command 0x03 filled. The work file is deleted only after
                                        // a successful update, so a failed update leaves it
                                        // available for another attempt.
                                        bool _ret = PrinterData.FwUpdate(global.printer_list[PrinterIndex], global.current_fw_type[PrinterIndex], global.WORK_FILE_NAME[PrinterIndex]);
                                        if (_ret)
                                        {
                                            SendResponse(RES_OK);

                                            // キャッシュファイルの削除
                                            System.IO.File.Delete(global.WORK_FILE_NAME[PrinterIndex]);
                                        }
                                        else
                                        {
                                            SendResponse(RES_NG);
                                        }
                                            
                                    }
                                    else
                                    {
                                        SendResponse(RES_NG);
                                    }
                                }
                                // プリンタ情報の送信
                                else if (_resdata[0] == 0x01)
                                {
                                   // リスト送信
                                   for( int i=0; i<global.regist_num; i++)
                                   {
                                      // Each printer name is sent as UTF-16 bytes after a one-byte
                                      // length. The cast keeps only the low eight bits of the
                                      // length, and a zero byte after the last name ends the list.
                                      byte[] _data = System.Text.Encoding.Unicode.GetBytes( global.printer_list[i] );
                                      _buff[0] = (byte)_data.Length;
                                      client.Send(_buff, 1, SocketFlags.None);
                                      client.Send(_data, _data.Length, SocketFlags.None);
                                   }
                                   // よみとりおわり
                                   _buff[0] = 0x00;
                                   client.Send(_buff, 1, SocketFlags.None);
                                }
                                // プリンタ状態の取得処理
                                else if (_resdata[0] == 0x02)
                                {
                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        string _status = global.current_status[PrinterIndex];
                                        // An empty or null status is reported as the normal-status
                                        // string.
                                        if (_status == "" || _status == null)
                                        {
                                            _status = global.STATUS_STR_NORMAL;
                                        }

                                        byte[] _data = System.Text.Encoding.Unicode.GetBytes(_status);
                                        _buff[0] = (byte)_data.Length;
                                        client.Send(_buff, 1, SocketFlags.None);
                                        SendResponse(_data);
                                    }
                                }
                                // キャッシュ保存
                                else if (_resdata[0] == 0x03)
                                {
                                    int _filelength = 0;
                                    int PrinterIndex = _resdata[1];
                                    // Bytes 3 to 6 hold the file size big-endian; for example 00
                                    // 00 01 00 gives 256. Byte 2 is not read.
                                    _filelength = (_resdata[3] << 24) | (_resdata[4] << 16) | ( _resdata[5] << 8) | (_resdata[6]);

                                    if (PrinterIndex == -1)
                                    {
                                        SendResponse(RES_NG);
                                    }
                                    else
                                    {
                                        System.IO.FileStream fs = new System.IO.FileStream(global.WORK_FILE_NAME[PrinterIndex], System.IO.FileMode.Create, System.IO.FileAccess.Write);
                                        try
                                        {
                                            // Writes each chunk of up to 128 bytes as it arrives
                                            // and subtracts it from the remaining size. The loop
                                            // stops when the size is reached or a read times out,
                                            // because socket_read_length then returns 0.
                                            do
                                            {
                                                _size = socket_read_length(client);
                                                if (_size > 0)
                                                {
                                                    _length = client.Receive(_buff, _buff.Length, SocketFlags.None);
                                                    fs.Write(_buff, 0, _length);
                                                    _filelength = _filelength - _length;
                                                }
                                            }
                                            while (_filelength > 0 && _size > 0);
                                        }
                                        finally
                                        {
                                            fs.Close();
                                        }

                                        // 受信がタイムアウトまでに揃わなければNG
                                        SendResponse(_filelength > 0 ? RES_NG : RES_OK);
                                    }
                                }
                                //バージョン文字列の取得
                                else if (_resdata[0] == 0x04)
                                {
                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        // Sends the stored version string with the same
                                        // length-byte-then-data layout used for status.
                                        string _status = global.current_version_str[PrinterIndex];
                                        byte[] _data = System.Text.Encoding.Unicode.GetBytes(_status);
                                        _buff[0] = (byte)_data.Length;
                                        client.Send(_buff, 1, SocketFlags.None);
                                        SendResponse(_data);
                                    }

                                }
                                //プリンタ接続状況の取得
                                else if (_resdata[0] == 0x05)
                                {
                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        string _status;
                                        bool onlineflag = global.online_list[PrinterIndex];
                                        if (onlineflag == true)
                                        {
                                            // Connection state goes out as the text TRUE or FALSE
                                            // in UTF-16, with a one-byte length first.
                                            _status = "TRUE";
                                        }
                                        else
                                        {
                                            _status = "FALSE";
                                        }
                                        byte[] _data = System.Text.Encoding.Unicode.GetBytes(_status);
                                        _buff[0] = (byte)_data.Length;
                                        client.Send(_buff, 1, SocketFlags.None);
                                        SendResponse(_data);
                                    }

                                }
                                else if (_resdata[0] == 0x06)
                                { // アップデート開始通知

                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    { // 再起動処理の起動
                                        // The OK reply is sent, and the connection closed, before
                                        // the external process is launched, so the client is
                                        // answered even if the launch fails.
                                        SendResponse(RES_OK);
                                        String PssStartProcessPath = "C:\\VelnerixDriver\\PssRestart";
                                        String args = "";
                                        try
                                        {
                                            Process.Start(PssStartProcessPath, args);
                                        }
                                        catch
                                        { // 異常時用(とは言え、なにもできない)
                                        }
                                    }
                                }
                                else if (_resdata[0] == 0x07)
                                { // 処理中フラグの設定

                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        SendResponse(RES_OK);
                                        // The flag is set after the reply, in the shared global
                                        // state, where code reading global.process_flg can see it.
                                        global.process_flg = true;
                                    }
                                }
                                else if (_resdata[0] == 0x08)
                                { // 処理中フラグの解除

                                    int PrinterIndex = _resdata[1];
                                    if (PrinterIndex > -1)
                                    {
                                        SendResponse(RES_OK);
                                        global.process_flg = false;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    { // 応答しなかった要求も切断する
                        // Closes connections that got no SendResponse, such as the printer list,
                        // short frames and exceptions. SendResponse has already set client to
                        // null, which keeps this from closing a socket twice.
                        if (client != null)
                        {
                            client.Close();
                            client = null;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sends the whole buffer and then closes and clears client even if the send fails, so each
        /// call ends the connection. Anything sent after it in the same command has no socket.
        /// </summary>
        public void SendResponse(byte[] responseData)
        {
            if (client != null)
            { // 接続していればデータ送信
                try
                {
                    client.Send(responseData, responseData.Length, SocketFlags.None);
                }
                catch
                {
                }
                finally
                { // データ送信後は切断する
                    client.Close();
                    client = null;
                }
            }
        }



        /// <summary>
        /// Pairs a connection with a 1000-byte buffer.
        /// </summary>
        public class SocketBuffer
        {
            public Socket Connection;
            public byte[] Buffer = new byte[1000];
        }

        /// <summary>
        /// Delegate type that takes a listening socket.
        /// </summary>
        private delegate void BeginAcceptDelegate(Socket listener);

		
	}
	
}
