using System;
using System.IO;
using Xunit;

namespace CheckerTests
{
    public class CompressedCheckerTests
    {
        [Fact]
        public void PlainRunReportsNotCompressedAndIgnoresUnknownSwitches()
        {
            string output;
            Assert.Equal(0, Host.Run("CompressedChecker.exe", "/unknown", out output));
            Assert.Contains("CompressedChecker v.1.0", output);
            Assert.Contains("System drive state = Not compressed", output);
            Assert.Contains("Exitcode = 0", output);
        }

        [Fact]
        public void LogRegistersTheEventSourceAndPauseWaitsForEnter()
        {
            string source = Path.Combine(Host.Root, "stubs/run/eventlog/Application/CompressedChecker");
            if (Directory.Exists(source))
                Directory.Delete(source, true);
            string output;
            Assert.Equal(0, Host.Run("CompressedChecker.exe", "/LOG /Pause", out output));
            Assert.True(Directory.Exists(source));
            Assert.Contains("Press enter to exit...", output);
        }

        [Fact]
        public void DecipherAttributesFindsTheCompressedFlag()
        {
            Func<FileAttributes, bool> decipher = f => (bool)Type.GetType("CompressedChecker.Program, CompressedChecker")
                .GetMethod("DecipherAttributes").Invoke(null, new object[] { f });
            Assert.True(decipher(FileAttributes.Directory | FileAttributes.Compressed));
            Assert.False(decipher(FileAttributes.Directory | FileAttributes.ReadOnly));
        }
    }
}
