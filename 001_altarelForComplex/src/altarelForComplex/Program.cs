/*
 * Console entry point that accepts only the arguments "-o mlstrestartsptimer", runs the timer
 * restart command and prints its summary message. Any other argument count or value prints a usage
 * error and returns -2, which keeps it apart from the command's own results of 0 and -1.
 */
using System;
using PelriRia.SharePoint.Statistics.StsadmExtensions;

namespace PelriRia.SharePoint.Statistics.altarel
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine();
            if (args.Length != 2)
            {
                ShowCommandLineError();
                return -2;
            }
            string option = args[0];
            string command = args[1];

            if (option != "-o" || command != "mlstrestartsptimer")
            {
                ShowCommandLineError();
                return -2;
            }

            MLRestartSPTimer cmd = new MLRestartSPTimer();
            string output;
            // Passing null options means the debug key can never be set from this entry point.
            int returnResult = cmd.Run(command, null, out output);
            Console.WriteLine(output);
            return returnResult;
        }

        private static void ShowCommandLineError()
        {
            Console.WriteLine("Command line error");
            Console.WriteLine();
            PrintUsage();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("           altarel.exe -o mlstrestartsptimer");
        }
    }
}
