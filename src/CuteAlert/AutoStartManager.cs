/*
 * Turns launch-at-login on or off for the current user, preferring a value under the per-user Run
 * registry key and falling back to a shortcut in the Startup folder. SetAutoStart tries the
 * registry first. When that succeeds it deletes any Startup shortcut so the program is not
 * launched twice. The shortcut route is tried only when the registry attempt returns false or
 * throws, and a modal error dialog appears if both fail. IsAutoStartEnabled reports true if either
 * the Run value or the shortcut file exists. The shortcut is built through late-bound COM calls on
 * WScript.Shell, and GetShortcutPath gives the same .lnk path for creating, deleting and checking
 * it.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CuteAlert
{
    public class AutoStartManager
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so no administrator rights are involved; the value named
        /// by AppName holds the quoted executable path.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "CuteAlert";

        public static bool SetAutoStart(bool enabled)
        {
            // Stays null when TrySetRegistry returns false without throwing, and the dialog then
            // shows the generic text chosen below.
            string registryError = null;

            try
            {
                if (TrySetRegistry(enabled))
                {
                    // 清理启动文件夹快捷方式，防止重复启动
                    string cleanupErr;
                    // The cleanup result is ignored, so a registry success returns true even if
                    // the old shortcut could not be deleted.
                    TrySetShortcut(false, out cleanupErr);
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                registryError = ex.Message;
            }
            catch (System.Security.SecurityException ex)
            {
                registryError = ex.Message;
            }
            catch (Exception ex)
            {
                registryError = ex.Message;
            }

            // 注册表失败时，回退到启动文件夹快捷方式
            string shortcutError;
            // Uses the same flag as the registry attempt, so when disabling, this deletes the
            // shortcut instead of creating one.
            if (TrySetShortcut(enabled, out shortcutError))
            {
                return true;
            }

            string reg = registryError ?? "无法访问注册表";
            // Reached only when both mechanisms failed; the dialog is modal, so the calling thread
            // waits until it is dismissed.
            MessageBox.Show(
                "设置开机自启动失败。\n\n" +
                "注册表方式: " + reg + "\n" +
                "启动文件夹方式: " + shortcutError + "\n\n" +
                "请尝试将本程序加入杀毒软件白名单，或手动把程序快捷方式放入启动文件夹" +
                "（Win+R 输入 shell:startup）。",
                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// A failure while reading the registry is swallowed and the Startup folder is checked
        /// instead; a failure there yields false.
        /// </summary>
        public static bool IsAutoStartEnabled()
        {
            // 检查注册表
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
                {
                    // Only the value's presence counts; it is not compared with the current
                    // executable path.
                    if (runKey != null && runKey.GetValue(AppName) != null)
                        return true;
                }
            }
            catch { }

            // 检查启动文件夹
            try
            {
                return System.IO.File.Exists(GetShortcutPath());
            }
            catch
            {
                return false;
            }
        }

        private static bool TrySetRegistry(bool enabled)
        {
            // CreateSubKey opens the key for writing, creating it if needed; its exceptions reach
            // the catch blocks in SetAutoStart.
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (runKey == null)
                    return false;

                if (enabled)
                {
                    // Quoted so that a path containing spaces is read as a single command.
                    string appPath = "\"" + Application.ExecutablePath + "\"";
                    runKey.SetValue(AppName, appPath);
                }
                else
                {
                    // With throwOnMissingValue false, disabling when nothing is registered still
                    // succeeds.
                    runKey.DeleteValue(AppName, false);
                }
                return true;
            }
        }

        private static bool TrySetShortcut(bool enabled, out string error)
        {
            error = null;
            try
            {
                string path = GetShortcutPath();
                if (!enabled)
                {
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                    return true;
                }

                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    error = "系统不支持 WScript.Shell";
                    return false;
                }

                object shell = Activator.CreateInstance(shellType);
                object shortcut = null;
                try
                {
                    // Late-bound call through IDispatch; nothing is written to disk until Save is
                    // invoked.
                    shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                    SetComProperty(shortcut, "TargetPath", Application.ExecutablePath);
                    SetComProperty(shortcut, "WorkingDirectory", System.IO.Path.GetDirectoryName(Application.ExecutablePath));
                    SetComProperty(shortcut, "Description", "CuteAlert 定时提醒工具");
                    shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                }
                finally
                {
                    // Runs even when a property set throws, so both COM objects are released
                    // before the outer catch turns the exception into the error text.
                    if (shortcut != null)
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }

                // Success is judged by the .lnk file actually existing after Save.
                return System.IO.File.Exists(path);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static void SetComProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
        }

        private static string GetShortcutPath()
        {
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return System.IO.Path.Combine(startup, "CuteAlert.lnk");
        }
    }
}
