/*
 * Command-line entry point that instruments the assembly whose path is the first argument,
 * printing controller notifications to the console; a missing argument, a nonexistent file or any
 * thrown exception ends the run without output.
 */
using DotNetAgent.CecilInstrumentation;
using DotNetAgent.CecilInstrumentation.Common;
using System;
using System.IO;

namespace Weaver
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                if (args == null ||
                    args.Length < 1)
                {
                    return;
                }

                string assemblyPath = args[0];
                if (File.Exists(assemblyPath) == false)
                {
                    return;
                }

                // Subscribing before Instrument runs lets messages raised during instrumentation
                // reach the console.
                CecilController.Instance.OnNotify += Notify;

                new CustomInstrumentationManager(assemblyPath).Instrument();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Don't use console outside of debugging.
        /// This is just to verify weaver works from the command line!
        /// </summary>
        private static void Notify(object sender, CecilEventArgs e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
