/*
 * Checks whether a local SQL Server named instance accepts a connection; if it does not, it starts
 * the instance's Windows service with net.exe, waits and checks again, returning a status number
 * as the process exit code. Command-line switches choose the instance, optional SQL login
 * credentials, a pause before exit and printing of exception details. The static exitCode field is
 * shared by all methods: each step overwrites it, and Main reads it to decide whether the next
 * step runs, so the order parse, test, start, retest matters. An Application event log source is
 * created if it does not exist.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace SQLServerChecker
{
    class Program
    {
        /// <summary>
        /// Holds 0 for success or one of the failure codes 100 to 102 listed in Main; it always
        /// reflects the last step that ran.
        /// </summary>
        public static int exitCode = 0;
        /// <summary>
        /// Set by /showexceptions; every catch block prints the full exception text only when this
        /// is true.
        /// </summary>
        public static bool showExceptions = false;
        
        static int Main(string[] args)
        {
            Console.Title = "SQLServerChecker";
            string EventLogSource = "SQLServerChecker";
            string EventLogName = "Application";
            // Maps each value exitCode can take to the text printed when /pause is given.
            Dictionary<int, string> ExitCodeText = new Dictionary<int, string>();
            
            ExitCodeText.Add(0, "Success");
            ExitCodeText.Add(100, "Argument parameters read failure");
            ExitCodeText.Add(101, "Could not start SQL Server");
            ExitCodeText.Add(102, "Could not establish connection to SQL Server");

            // Used unless an /instance= argument is passed.
            string instanceName = "NORDADOR_SQLEXPR";
            string username = string.Empty;
            string password = string.Empty;
            bool pause = false;
            Version v = Assembly.GetExecutingAssembly().GetName().Version;

            Console.WriteLine("\t**************************************");
            Console.WriteLine("\t** SQLServerChecker v{0}.{1}.{2}.{3} **", v.Major, v.Minor, v.Build, v.Revision);
            Console.WriteLine("\t**************************************");
            Console.WriteLine();
            Console.WriteLine("RUNTIME            : " + DateTime.Now.ToString("HH:mm:ss dd-MM-yyyy") + "\n\n");

            string arguments = string.Empty;
            try
            {
                if (args.Length > 0)
                {
                    foreach (string s in args)
                    {
                        arguments += s + "  ";

                        // Only the flag switches are matched case-insensitively; the prefixed
                        // options below are compared case-sensitively.
                        switch (s.ToLower())
                        {
                            case "/pause":
                                pause = true;
                                // continue skips the prefix checks for a flag switch.
                                continue;
                            case "/showexceptions":
                                showExceptions = true;
                                continue;
                            default: break;
                        }

                        // Each prefix is ten characters long, so Substring(10) keeps only the
                        // value; for example "/instance=EXPR2" gives "EXPR2". A repeated option
                        // overwrites the earlier value.
                        if (s.StartsWith("/instance="))
                            instanceName = s.Substring(10);
                        else if (s.StartsWith("/username="))
                            username = s.Substring(10);
                        else if (s.StartsWith("/password="))
                            password = s.Substring(10);
                    }
                }
            }
            catch (Exception ex)
            {
                if(showExceptions)
                    Console.WriteLine("\n" + ex.ToString());
                // A nonzero code here skips the first connection test.
                exitCode = 100;
            }

            try
            {
                // Any failure here, such as lacking rights to query or create the source, leaves
                // exitCode unchanged and is only optionally printed.
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
            }
            catch (Exception ex)
            {
                if (showExceptions)
                    Console.WriteLine("\n" + ex.ToString());                    
            }

            if (exitCode == 0)
            {
                Console.WriteLine("\nTesting SQL Server connection with connectionstring:");
                // An empty username selects Windows authentication; otherwise a SQL login with the
                // given password is used.
                if (username != string.Empty)
                    TestServerConnection(@"LOCALHOST\" + instanceName, username, password);
                else
                    TestServerConnection(@"LOCALHOST\" + instanceName);
            }

            // Reached when the first test set 102, or when parsing set 100; the service is started
            // and the test repeated once.
            if (exitCode != 0)
            {
                Console.WriteLine("\nStarting SQL Server instance: " + instanceName + "\n");
                StartServerInstance(instanceName);

                if (exitCode == 0)
                {
                    // Gives the started service five seconds before the second attempt, whose
                    // result becomes the final exit code.
                    Thread.Sleep(5000);
        
                    Console.WriteLine("\nTesting SQL Server connection...");
                    if (username != string.Empty)
                        TestServerConnection(@"LOCALHOST\" + instanceName, username, password);
                    else
                        TestServerConnection(@"LOCALHOST\" + instanceName);
                }
            }

            if (pause == true)
            {

                Console.WriteLine("\nExitcode = " + exitCode + " (" + ExitCodeText[exitCode] + ")");
                Console.WriteLine("\nPress enter to exit...");
                Console.ReadLine();
            }
            
            return exitCode;
        }

        /// <summary>
        /// Runs net.exe START on the service "SQL Server (name)" and waits for it to finish;
        /// net.exe exit code 0 maps to 0, while any other code or an exception maps to 101. For
        /// instance "EXPR" the arguments are START "SQL Server (EXPR)".
        /// </summary>
        public static void StartServerInstance (string instanceName)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\Net.exe";
                // Double quotes are stripped so the name cannot close the quoted service name
                // early; a null name becomes empty.
                p.StartInfo.Arguments = @"START ""SQL Server (" + (instanceName ?? string.Empty).Replace("\"", string.Empty) + @")""";
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();

                exitCode = (p.ExitCode == 0 ? 0 : 101);
            }
            catch(Exception ex)
            {
                if (showExceptions)
                    Console.WriteLine("\n" + ex.ToString());                    
                exitCode = 101;
            }
        }

        public static void TestServerConnection (string serverName, string username, string password)
        {
            PerformServerConnectionTest("Data Source=" + serverName + ";MultipleActiveResultSets=True;;Application Name=NordaDor SQL Client;User ID=" + username + ";Password=" + password);
        }

        public static void TestServerConnection (string serverName)
        {
            PerformServerConnectionTest("Data Source=" + serverName + ";Integrated Security=True;MultipleActiveResultSets=True;Application Name=NordaDor SQL Client");
        }

        /// <summary>
        /// Opens and then closes one connection; success sets exitCode to 0, and any exception from
        /// construction or Open sets it to 102.
        /// </summary>
        public static void PerformServerConnectionTest(string connectionString)
        {
            
            Console.WriteLine(connectionString + "\n");

            try
            {
                SqlConnection connection = new SqlConnection(connectionString);
                connection.Open();
                string ServerVersion = connection.ServerVersion;
                connection.Close();

                exitCode = 0;
            }
            catch (Exception ex)
            {

                if (showExceptions)
                    Console.WriteLine("\n" + ex.ToString());
                exitCode = 102;
            }
        }
    }
}
