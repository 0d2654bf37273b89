/*
 * Printer models; each value indexes TableData.printer_type for type matching.
 */
namespace PrinterStatusService
{
    // プリンタータイプ
    enum PRINTER_TYPE
    {
        SK1 = 0,
        AL,
        uTP
    }
}
