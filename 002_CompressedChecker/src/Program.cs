using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace CompressedChecker
{
    class Program
    {

        /// <summary>
        /// Maps each exit code to a readable state: 0 not compressed, 1 compressed, 100 argument
        /// failure. Filled at the start of Main, so it is empty before then.
        /// </summary>
        public static Dictionary<int, string> ExitcodeDescriptions = new Dictionary<int, string>();
                
        static void Main(string[] args)
        {
            // Build dictionary of exit code descriptions
            ExitcodeDescriptions.Add(0, "Not compressed");            
            ExitcodeDescriptions.Add(1, "Compressed!");
            ExitcodeDescriptions.Add(100, "Argument parameters read failure");


            Console.Title = "CompressedChecker";

            string elEventSource = "CompressedChecker"; // Rename this to your own custom name if you like
            string elEventLogFile = "Application"; // "System", "Application" or a custom event log file name


            
            string argumentOutput = string.Empty;
            string argumentErrorOutput = string.Empty;

            bool pauseAtEnd = false;
            bool logResults = false;

            // Runs unless by error during argument switch check
            bool runChecker = true;

            // Set exit code to 0 by default
            Environment.ExitCode = 0;
                       

            // Validate startup switches
            try
            {
                if (args.Length > 0) // If we have startup arguments
                {
                    
                    foreach (string param in args) // Iterate through all arguments...
                    {
                        // Keeps a space-separated echo of every argument, including unrecognised
                        // ones.
                        argumentOutput += param + "  ";

                        // Switches are matched without regard to case, and unknown arguments are
                        // ignored; repeating a switch has no further effect.
                        switch (param.ToLower()) // ...and check if any are a match to the following...
                        {
                            case "/pause": // /pause argument switch found
                                pauseAtEnd = true;
                                break;

                            case "/log": // /log argument switch found
                                logResults = true;
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Set exit code to 100
                Environment.ExitCode = 100;

                argumentErrorOutput += "Could not resolve arguments. Exception caught: " + e.Message + "\n";

                // Do not run the drive compression check
                runChecker = false;
            }            


            // Skips creating the event source when argument parsing failed. Creating a source
            // normally needs administrative rights, and a failure only disables logging.
            if (logResults && Environment.ExitCode != 100)
            {
                // Create the event source to the event log file if this doesn't already exist
                try
                {
                    if (!EventLog.SourceExists(elEventSource))
                    {
                        EventLog.CreateEventSource(elEventSource, elEventLogFile);
                    }
                }
                catch (Exception e)
                {
                    // Event logging will not be executed
                    logResults = false;

                    argumentErrorOutput += "Could not create Event logger. Exception caught: " + e.Message + "\n";
                }
            }

            
            // Write banner
            try
            {
                Console.WriteLine("CompressedChecker v." + Assembly.GetEntryAssembly().GetName().Version.ToString(2));
                Console.WriteLine();

                // Exit code 100 means runChecker is false, so the argument error is the only
                // message shown before the pause.
                if (Environment.ExitCode == 100)
                {
                    Console.WriteLine(argumentErrorOutput);
                }
                else
                {
                    if (argumentErrorOutput != string.Empty)
                    {
                        Console.WriteLine(argumentErrorOutput);
                    }

                    Console.WriteLine();
                }
            }
            catch (Exception e)
            {
                // Only reached when reading the version fails; logging is still active here only
                // if the source could be created or already existed.
                if (logResults)
                {
                    // Log the provided information (if logging is enabled)
                    EventLog.WriteEntry(elEventSource, "Could not get version info. Exception caught: " + e.Message, EventLogEntryType.Warning);
                }

                Console.WriteLine("Could not get version info. Exception caught: " + e.Message);
            }



            // Proceed with check for drive compression if all's fine
            if (runChecker)
            {
                Environment.ExitCode = CheckForCompression();
            }

            // Exit code 100 skips the description lookup, since only 0 and 1 have entries that
            // this path would print; a larger key would throw here.
            if (Environment.ExitCode <= 1)
            {
                // Show compression info
                Console.WriteLine("System drive state = " + ExitcodeDescriptions[Environment.ExitCode]);
                Console.WriteLine("Exitcode = " + Environment.ExitCode);
            }



            if (pauseAtEnd)
            {
                Console.WriteLine();
                Console.WriteLine("Press enter to exit...");
                // Waits for Enter so the result stays visible when the console was opened only for
                // this run.
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Returns 1 if a Program Files folder carries the Compressed attribute, otherwise 0.
        /// </summary>
        private static int CheckForCompression()
        {
            // Define initial exit code/warning level
            var exitCode = 0; // Drive not compressed

            // Get DirectoryInfo object for Program Files folder based on OS bit version (also takes care of WoW auto generated and thus unflagged Program Files (x86) folder in a 64bit OS)
            DirectoryInfo di;
            // A 32-bit process on 64-bit Windows still sees IntPtr.Size 4, so
            // PROCESSOR_ARCHITEW6432 being set is what detects it running under WoW64.
            if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                // On a 64bit system, check the Program Files (x86) system folder
                di = new DirectoryInfo(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));

                // Any compressed folder ends the check at once with 1; the second folder is only
                // examined when the first is not compressed.
                if (DecipherAttributes(di.Attributes))
                {
                    // Return warning level 1 - system drive os compressed!
                    return 1;
                }
            }

            // On a 64bit system, ProgramW6432 holds the native Program Files system folder for 32 and 64 bit processes alike (ProgramFiles points a 32 bit process at Program Files (x86)); a 32bit system only sets ProgramFiles
            di = new DirectoryInfo(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles"));

            if (DecipherAttributes(di.Attributes))
            {
                // Return warning level 1 - system drive os compressed!
                return 1;
            }


            return exitCode;
        }


        // If you have a FileInfo instead of a DirectoryInfo object, you'll be fine - it derives from FileSystemInfo as well.
        public static Boolean DecipherAttributes(FileAttributes f)
        {
            Boolean result = false;

            if ((f & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                result = true;
            }

            return result;
        }

        
    }
}
