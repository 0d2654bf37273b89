/*
 * Reads the service's settings file and prints its options and printers to the console. Given
 * arguments, it first parses five numeric options and up to REGIST_MAX "name,type" pairs, writes
 * them with pss_ini_file_save, and then reloads the same file with pss_ini_file_load. So what is
 * printed is always what the file parses back to.
 */
using System;

namespace PrinterStatusMenu
{
    //起動：サービスの設定を表示する。引数があれば保存してから表示する
    static class Program
    {
        /// <summary>
        /// With no arguments, shows the service's settings. Given "long,multi,autoresponse,
        /// spoolercheck,printing" and then "name,type" arguments, saves them first.
        /// </summary>
        static int Main(string[] args)
        {
            string file = define.INI_FOLDER + define.PSS_INI_FILE;
            string[] printer = new string[define.REGIST_MAX];
            string[] lm_type = new string[define.REGIST_MAX];
            int[] option = new int[5];
            int i;

            Console.WriteLine(define.PROGRAM_TITLE + define.PROGRAM_VERSION);

            if (args.Length > 0)
            {
                //オプション
                string[] fields = args[0].Split(',');
                for (i = 0; i < option.Length; i++)
                {
                    // The length check stops a short option list before indexing. "1,0,1,30" fails
                    // at option 5, and any fields past the fifth are ignored.
                    if (i >= fields.Length || !int.TryParse(fields[i], out option[i]))
                    {
                        Console.WriteLine("Option " + (i + 1) + " of \"" + args[0] + "\" is not a number; nothing saved.");
                        return 1;
                    }
                }
                //プリンター
                for (i = 0; i < define.REGIST_MAX; i++)
                {
                    // Splitting into at most 2 parts lets the type keep later commas, so "P1,A,B"
                    // gives name "P1" and type "A,B". Missing arguments give empty names, which
                    // the save skips.
                    string[] pair = i + 1 < args.Length ? args[i + 1].Split(new[] { ',' }, 2) : new[] { "" };
                    printer[i] = pair[0];
                    lm_type[i] = pair.Length > 1 ? pair[1] : "";
                }
                if (!ConfigData.pss_ini_file_save(file, printer, lm_type, option[0], option[1], option[2], option[3], option[4]))
                {
                    Console.WriteLine("Could not save " + file);
                    return 1;
                }
                Console.WriteLine("Saved:");
            }

            // If the file cannot be read, count is 0 and the options keep their current values:
            // zeros with no arguments, or the parsed arguments.
            int count = ConfigData.pss_ini_file_load(file, ref printer, ref lm_type,
                ref option[0], ref option[1], ref option[2], ref option[3], ref option[4]);
            Console.WriteLine("Long status: " + option[0]);
            Console.WriteLine("Multi status: " + option[1]);
            Console.WriteLine("Auto response: " + option[2]);
            Console.WriteLine("Spooler check time: " + option[3]);
            Console.WriteLine("Printing status: " + option[4]);
            for (i = 0; i < count; i++)
            {
                Console.WriteLine("Printer " + (i + 1) + ": " + printer[i] + " (" + lm_type[i] + ")");
            }
            return 0;
        }
    }
}
