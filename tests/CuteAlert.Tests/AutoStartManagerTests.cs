/*
 * Checks that AutoStartManager adds a per-user Run registry value holding the quoted executable
 * path and reports it as enabled, then removes it and reports it as disabled. The test writes to
 * the real current-user registry, so it saves any existing value first and restores it afterwards.
 */
using System.Windows.Forms;
using CuteAlert;
using Microsoft.Win32;
using Xunit;

namespace CuteAlert.Tests
{
    public class AutoStartManagerTests
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void SetAutoStartWritesAndRemovesTheRunEntry()
        {
            object found;
            // CreateSubKey opens the key or creates it, so the read also works when the key is
            // missing.
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                found = runKey.GetValue("CuteAlert");
            }
            try
            {
                Assert.True(AutoStartManager.SetAutoStart(true));
                Assert.True(AutoStartManager.IsAutoStartEnabled());
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", runKey.GetValue("CuteAlert"));
                }

                Assert.True(AutoStartManager.SetAutoStart(false));
                Assert.False(AutoStartManager.IsAutoStartEnabled());
            }
            finally
            {
                // Runs even when an assertion fails, putting back the earlier value or deleting
                // the test's entry; false means no error if it is already gone.
                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (found != null)
                    {
                        runKey.SetValue("CuteAlert", found);
                    }
                    else
                    {
                        runKey.DeleteValue("CuteAlert", false);
                    }
                }
            }
        }
    }
}
