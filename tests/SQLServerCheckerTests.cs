using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CheckerTests
{
    // Each test begins and ends with the stand-in instance stopped; they share one collection so
    // that they run one at a time.
    [Collection("SQL Server instance")]
    public class SQLServerCheckerTests : IDisposable
    {
        static readonly string[] Settings = File.ReadAllLines(Path.Combine(Host.Root, "stubs/sqlserver.conf"));
        static readonly string PidFile = Path.Combine(Host.Root, "stubs/run/sqlserver.pid");

        static string Setting(string name)
        {
            return Settings.First(l => l.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        public SQLServerCheckerTests()
        {
            StopInstance();
        }

        public void Dispose()
        {
            StopInstance();
        }

        static void StopInstance()
        {
            if (!File.Exists(PidFile))
                return;
            try
            {
                Process server = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile).Trim()));
                server.Kill();
                server.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
            File.Delete(PidFile);
        }

        static void StartInstance()
        {
            string output;
            Assert.Equal(0, Host.Execute(Path.Combine(Host.Root, "stubs/bin/Net.exe"), "START \"SQL Server (" + Setting("INSTANCE") + ")\"", out output));
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", int.Parse(Setting("PORT"))).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (tries == 50)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        static int Check(string arguments, out string output)
        {
            return Host.Run("SQLServerChecker.exe", arguments, out output);
        }

        [Fact]
        public void SqlLoginConnectsToTheRunningInstance()
        {
            StartInstance();
            string output;
            Assert.Equal(0, Check("/username=" + Setting("LOGIN") + " /password=" + Setting("PASSWORD"), out output));
            Assert.Contains("User ID=" + Setting("LOGIN"), output);
        }

        [Fact]
        public void IntegratedSecurityConnectsAndRegistersTheEventSource()
        {
            string source = Path.Combine(Host.Root, "stubs/run/eventlog/Application/SQLServerChecker");
            if (Directory.Exists(source))
                Directory.Delete(source, true);
            StartInstance();
            string output;
            Assert.Equal(0, Check("", out output));
            Assert.Contains("Integrated Security=True", output);
            Assert.True(Directory.Exists(source));
        }

        [Fact]
        public void StoppedInstanceIsStartedAndTestedAgain()
        {
            string output;
            Assert.Equal(0, Check("/PAUSE", out output));
            Assert.Contains("Starting SQL Server instance: " + Setting("INSTANCE"), output);
            Assert.Contains("Exitcode = 0 (Success)", output);
        }

        [Fact]
        public void UnknownInstanceCannotBeStarted()
        {
            string output;
            Assert.Equal(101, Check("/instance=NO_SUCH_INSTANCE /pause", out output));
            Assert.Contains("The service name is invalid.", output);
            Assert.Contains("Exitcode = 101 (Could not start SQL Server)", output);
        }

        [Fact]
        public void WrongPasswordFailsAndTheRunningInstanceIsNotRestarted()
        {
            StartInstance();
            string output;
            Assert.Equal(101, Check("/username=" + Setting("LOGIN") + " /password=wrong /showexceptions", out output));
            Assert.Contains("Login failed for user '" + Setting("LOGIN") + "'", output);
            Assert.Contains("The requested service has already been started.", output);
        }
    }
}
