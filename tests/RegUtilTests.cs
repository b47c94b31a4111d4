/*
 * Starts the registry utility with command-line options and reads the registry values back to
 * check that each option was written. Each test first sets the value to something other than its
 * target, so a match can only come from the run. The last test calls the utility's own Logger
 * in-process, to check that trimming an oversized log works as it does in the library.
 */
using System;
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs the built registry utility as a user does, in its own process under the display, and
    /// reads back what it wrote under HKLM\SOFTWARE\Jalsavex\CatBraronex.
    /// </summary>
    public class RegUtilTests : Support
    {
        [Fact]
        public void WinEventLogOptionWritesEventLogging()
        {
            // Starting from 0 means reading back 1 can only come from the run.
            SetSetting("EventLogging", 0);
            RunUtility("-wineventlog 1");
            Assert.Equal(1, Setting("EventLogging"));
        }

        [Fact]
        public void LogSizeOptionWritesMaximumLogSize()
        {
            SetSetting("MaximumLogSize", 10);
            RunUtility("-logsize 25");
            Assert.Equal(25, Setting("MaximumLogSize"));
        }

        [Fact]
        public void LogFileOptionWritesTheFullPathAgainstTheWorkingDirectory()
        {
            string folder = NewFolder();
            // The folder is the utility's working directory, and the relative name must come back
            // joined to it.
            RunUtility("-logfile log.txt", folder);
            Assert.Equal(Path.Combine(folder, "log.txt"), Setting("LogFile"));
        }

        [Fact]
        public void TcpPortOptionWritesTcpPort()
        {
            SetSetting("TcpPort", 1);
            RunUtility("-tcpport 5050");
            Assert.Equal(5050, Setting("TcpPort"));
        }

        [Fact]
        public void SeveralOptionsInOneRunAreAllWritten()
        {
            SetSetting("TcpPort", 1);
            SetSetting("MaximumLogSize", 10);
            SetSetting("EventLogging", 1);
            // The options are applied in one run with every starting value different, so each
            // option is checked on its own.
            RunUtility("-tcpport 5051 -logsize 30 -wineventlog 0");
            Assert.Equal(5051, Setting("TcpPort"));
            Assert.Equal(30, Setting("MaximumLogSize"));
            Assert.Equal(0, Setting("EventLogging"));
        }

        [Fact]
        public void LoggerTrimsALogOverMaximumLogSizeToItsLast80PercentAndAppends()
        {
            string logFile = Path.Combine(NewFolder(), "util.log");
            string kept = OversizedLog(logFile);
            // The utility's Logger is called directly in the test process, not through RunUtility.
            CatBraronexElevatedRegUtil.Logger.Log("the new line");

            string log = WaitForLog(logFile, "the new line");
            Assert.StartsWith(kept, log);
        }
    }
}
