/*
 * Holds shared constants: the printer slot limit, the INI folder and file name, the service names
 * used, and the title and version shown.
 */
namespace PrinterStatusMenu
{
    //PrintStatusMenuユーザー情報
    class define {
        //INIファイルが確認できる登録番号
        public const int REGIST_MAX = 8;

        //INIファイルを保存するためのディレクトリ
        public const string INI_FOLDER = @"C:\VelnerixService\";

        //INIファイルの名称
        public const string PSS_INI_FILE = "PrinterStatusService.ini";

        //サービス名称
        public const string PSS_SERVICE_NAME = "PrinterStatusService";
        public const string SPOOLER_SERVICE_NAME = "Spooler";

        //バージョン情報
        public const string PROGRAM_TITLE = "Printer Status Menu";

        /// <summary>
        /// The leading spaces are part of the displayed text.
        /// </summary>
        public const string PROGRAM_VERSION = "  Ver 2.02";  // 1%対応版
    }
}
