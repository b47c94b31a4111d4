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
    /// What the tests share: the registry settings, the built programs and the log files.
    /// </summary>
    public class Support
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
            SetValue(SettingsKey, name, value);
        }

        // Mono keeps a registry write in memory for a few seconds; Flush saves it at once for the
        // programs that the tests start.
        internal static void SetValue(string keyName, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        // Writes a log of over 1 MB, sets MaximumLogSize 1 and LogFile to it, and returns the last
        // 80% of it, which a trim keeps.
        internal static string OversizedLog(string logFile)
        {
            StringBuilder lines = new StringBuilder();
            for (int line = 0; lines.Length <= 1200 * 1024; line++)
            {
                lines.Append("old line " + line.ToString("D8") + "\n");
            }
            string text = lines.ToString();
            File.WriteAllText(logFile, text);
            SetSetting("MaximumLogSize", 1);
            SetSetting("LogFile", logFile);
            return text.Substring(text.Length - (int)(1024 * 1024 * 0.8));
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
