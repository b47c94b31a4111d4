using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs the built registry utility as a user does, in its own process under the display, and
    /// reads back what it wrote under HKLM\SOFTWARE\Jalsavex\CatBraronex.
    /// </summary>
    public class RegUtilTests
    {
        internal const string SettingsKey = @"SOFTWARE\Jalsavex\CatBraronex";

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "braronex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static void RunUtility(string arguments, string workingDirectory = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CatBraronexElevatedRegUtil.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = workingDirectory ?? NewFolder();
            using (Process utility = Process.Start(info))
            {
                Assert.True(utility.WaitForExit(120000), "the utility did not exit: " + arguments);
                Assert.Equal(0, utility.ExitCode);
            }
        }

        internal static object Setting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        internal static void SetSetting(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void WinEventLogOptionWritesEventLogging()
        {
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
            RunUtility("-tcpport 5051 -logsize 30 -wineventlog 0");
            Assert.Equal(5051, Setting("TcpPort"));
            Assert.Equal(30, Setting("MaximumLogSize"));
            Assert.Equal(0, Setting("EventLogging"));
        }

        [Fact]
        public void LoggerTrimsALogOverMaximumLogSizeToItsLast80PercentAndAppends()
        {
            string logFile = Path.Combine(NewFolder(), "util.log");
            StringBuilder lines = new StringBuilder();
            for (int line = 0; lines.Length <= 1200 * 1024; line++)
            {
                lines.Append("old line " + line.ToString("D8") + "\n");
            }
            string text = lines.ToString();
            File.WriteAllText(logFile, text);
            SetSetting("MaximumLogSize", 1);
            SetSetting("LogFile", logFile);

            new CatBraronexElevatedRegUtil.Logger().logMessage(CatBraronexElevatedRegUtil.LogLevel.Info, "the new line");

            string kept = text.Substring(text.Length - (int)(1024 * 1024 * 0.8));
            string log = WaitForLog(logFile, "the new line");
            Assert.StartsWith(kept, log);
        }

        internal static string WaitForLog(string logFile, string expected)
        {
            string log = "";
            for (int tries = 0; tries < 100 && !log.Contains(expected); tries++)
            {
                Thread.Sleep(200);
                try { log = File.ReadAllText(logFile); } catch (IOException) { }
            }
            Assert.Contains(expected, log);
            return log;
        }
    }
}
