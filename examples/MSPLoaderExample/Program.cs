/*
 * Example: programs a download file into a board through its serial bootloader.
 * Usage: mono MSPLoaderExample.exe PORT DOWNLOADFILE
 */
using System;
using MSPLoader;

namespace MSPLoaderExample
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CMSP430 loader = new CMSP430();
            // Connect signals a port it can't open by returning false, and the program then stops
            // before sending any bootloader command.
            if (!loader.Connect(args[0]))
            {
                Console.WriteLine("Could not open " + args[0]);
                return;
            }
            string strVersion = loader.EnableBootloader();
            Console.WriteLine("Bootloader version: " + strVersion);
            Console.WriteLine("Chip type: " + loader.GetChipType());
            // Main memory is erased before any section is written, while information memory from
            // 0x1000 keeps its contents.
            loader.EraseMainMemory();
            CSection[] aSections = loader.GenerateSections(args[1]);
            for (int i = 0; i < aSections.Length; i++)
            {
                loader.ProgramFlash(aSections[i]);
            }
            // This read comes after programming, so it reports the version held by the
            // configuration block now on the board.
            Console.WriteLine("Embedded version: " + loader.GetEmbeddedVersion());
            loader.ResetBoard();
            loader.Close();
        }
    }
}
