using System;
using System.Diagnostics;
using System.IO;

namespace CheckerTests
{
    static class Host
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        // Runs a built checker as a user does: through stubs/windows-host, with standard input empty.
        public static int Run(string program, string arguments, out string output)
        {
            return Execute(Path.Combine(Root, "stubs/windows-host"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + arguments, out output);
        }

        public static int Execute(string script, string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + script + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
