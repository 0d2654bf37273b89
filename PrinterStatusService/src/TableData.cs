/*
 * Shared lookup tables: model names matched against type_list, and fixed command byte sequences.
 */
namespace PrinterStatusService
{
    public static class TableData
    {
        /// <summary>
        /// The order must follow PRINTER_TYPE, whose values index this array; entries are compared
        /// with Equals, so case must match exactly.
        /// </summary>
        public static string[] printer_type = { "SK1", "AL", "uTP" };

        /// <summary>
        /// These are public mutable static arrays, so a caller writing into one changes it for
        /// every other caller.
        /// </summary>
        public static byte[] GS_R_1 = { 0x1d, 0x52, 0x01 };
        public static byte[] GS_a_e = { 0x1d, 0x61, 0x0e };
        public static byte[] GS_a_1 = { 0x1d, 0x61, 0x01 };
        public static byte[] PRINTER_ROM_GET = { 0x1d, 0x49, 0x65 };
        public static byte[] PRINTER_TYPE_GET = { 0x1d, 0x49, 0x67 };
        public static byte[] MEMORY_SW_GET = { 0x12, 0x52, 0x08 };
        public static byte[] MEMORY_SW_SET = { 0x12, 0x4b, 0x08 };
        public static byte[] AUTORESPONSE_STOP = { 0x1d, 0x61, 0x00 };
        public static byte[] AUTORESPONSE_REPEAT = { 0x12, 0x23, 0x01 };
        public static byte[] FW_WRITE_ERASE = { 0x1d, 0x58, 0x53, 0x33, 0x35, 0x49, 0x01 };
        public static byte[] FW_WRITE_TRANS = { 0x1d, 0x58, 0x53, 0x31, 0x35, 0x49 };
        public static byte[] FW_WRITE_START = {0x1d,0x59,0x50,0x52,0x49,0x4e,0x54,0x45,0x52,
                                                     0x20,0x43,0x50,0x55,0x20,0x57,0x52,0x49,0x54,0x45};
    }
}
