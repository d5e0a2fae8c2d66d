/*
 * Runs the built SyneFen.exe under mono as a separate process, passing the sandbox INI path, which
 * does not exist yet. It waits up to 30 seconds for the log to show the start message. Then it
 * checks that the INI was written with defaults and that the process is still running. The finally
 * block kills the process so it never outlives the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyneFen.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartingWithAMissingIniWritesItWithDefaultsAndLogsTheStart()
        {
            using (Sandbox box = new Sandbox())
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyneFen.exe");
                using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + box.IniPath + "\"") { UseShellExecute = false }))
                {
                    try
                    {
                        Assert.True(Wait.For(() => File.Exists(box.LogPath) && File.ReadAllText(box.LogPath).Contains("SyneFen iniciado"), 30000));
                        string ini = File.ReadAllText(box.IniPath);
                        Assert.Contains("IniciarMinimizado=true", ini);
                        Assert.Contains("IntervaloDebounceMs=500", ini);
                        Assert.False(process.HasExited);
                    }
                    finally
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
        }
    }
}
