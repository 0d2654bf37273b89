/*
 * Manages one serial port per record number. The SerialPort objects live in global.serial_port,
 * with their names and baud rates in global.serial_port_list and global.baud_rate_list.
 * serial_port_open must run before read or write, since those two do nothing but still return true
 * while the port is closed. Every method turns an exception, including an out-of-range record
 * number, into false. PrinterData's query helpers read replies here when a printer's port is named
 * 127.0.0.1.
 */
using System;
using System.IO.Ports;

namespace PrinterStatusService
{
    public static class SerialData
    {
        ///************************************************
        ///関数名：serial_port_open
        ///機能　：シリアルポートを開く
        ///引数　：I/O 処理対象のレコード番号
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        ///**********************************************
        public static bool serial_port_open(int rec_no)
        {
            bool flag = false;

            try
            {
                // An empty or null port name opens nothing but still returns true, so a record
                // without a serial port is not treated as an error.
                if (global.serial_port_list[rec_no] != "" && global.serial_port_list[rec_no] != null)
                {
                    global.serial_port[rec_no] = new SerialPort();
                    global.serial_port[rec_no].PortName = global.serial_port_list[rec_no];
                    global.serial_port[rec_no].BaudRate = global.baud_rate_list[rec_no];
                    // The line is set to 8 data bits, no parity and one stop bit, at the record's
                    // configured baud rate.
                    global.serial_port[rec_no].DataBits = 8;
                    global.serial_port[rec_no].Parity = Parity.None;
                    global.serial_port[rec_no].StopBits = StopBits.One;
                    // With a 10 ms timeout, Read throws TimeoutException when no data arrives,
                    // which serial_port_read turns into false.
                    global.serial_port[rec_no].ReadTimeout = 10;
                    global.serial_port[rec_no].RtsEnable = true;   // before Handshake, which refuses it once set to RequestToSend
                    global.serial_port[rec_no].Handshake = Handshake.RequestToSend; // character option
                    global.serial_port[rec_no].DtrEnable = true;
                    // Open throws if the port is missing or in use, and the catch below reports
                    // this as false.
                    global.serial_port[rec_no].Open();
                }
                flag = true;
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        ///************************************************
        ///関数名：serial_port_close
        ///機能　：シリアルポートを閉じる
        ///引数　：I/O 処理対象のレコード番号
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        ///**********************************************
        public static bool serial_port_close(int rec_no)
        {
            bool flag = false;
            try
            {
                // An empty slot throws at IsOpen, which is caught and reported as false. A port
                // that is already closed returns true without being disposed.
                if (global.serial_port[rec_no].IsOpen)
                {
                    global.serial_port[rec_no].Close();
                    global.serial_port[rec_no].Dispose();
                }
                flag = true;
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        ///************************************************
        ///関数名：serial_port_read
        ///機能　：シリアルポートから読み込む
        ///引数　：I 処理対象のレコード番号
        ///　　　：O 読み込んだデータ格納先
        ///　　　：I/O bufferのサイズ
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        ///**********************************************
        public static bool serial_port_read(int rec_no, byte[] buffer, ref int length)
        {
            bool flag = false;
            int ret;
            try
            {
                // While the port is closed nothing is read, length keeps its input value and true
                // is returned.
                if (global.serial_port[rec_no].IsOpen)
                {
                    // Read can return fewer bytes than requested, and length is overwritten with
                    // the count it returned. Callers such as PrinterRomLoad then check it against
                    // the exact reply size they expect.
                    ret = global.serial_port[rec_no].Read(buffer, 0, length);
                    length = ret;
                }
                flag = true;
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        ///************************************************
        ///関数名：serial_port_write
        ///機能　：シリアルポートへ書き込む
        ///引数　：I 処理対象のレコード番号
        ///　　　：I 書き込んだデータ格納先
        ///　　　：I 書き込むデータ数
        ///戻り値：bool型   true:正常 , false:異常
        ///更新履歴：2014.10.08
        ///**********************************************
        public static bool serial_port_write(int rec_no, byte[] buffer, int length)
        {
            bool flag = false;
            try
            {
                // A closed port writes nothing but still reports true.
                if (global.serial_port[rec_no].IsOpen)
                {
                    global.serial_port[rec_no].Write(buffer, 0, length);
                }
                flag = true;
            }
            catch
            {
                flag = false;
            }
            return flag;
        }
    }
}
