/*
 * Adds, removes or checks a per-user Windows Run registry value that starts the app at sign-in.
 * Every method swallows registry errors, and the check reports false on any failure.
 */
using System;

namespace ZenleVo.Services
{
    public static class StartupService
    {
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "ZenleVo";

        public static void RegisterForStartup()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
                if (key != null)
                {
                    string exePath = AppDomain.CurrentDomain.BaseDirectory + "ZenleVo.exe";
                    // The path is quoted so a folder with spaces is read as one command.
                    // BaseDirectory ends with a separator, so concatenation gives a full file
                    // path.
                    key.SetValue(AppName, $"\"{exePath}\"");
                }
            }
            catch (Exception)
            {
                // Safe fallback
            }
        }

        public static void UnregisterFromStartup()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
                if (key != null)
                {
                    // Checked first because DeleteValue throws when the value is missing.
                    if (key.GetValue(AppName) != null)
                    {
                        key.DeleteValue(AppName);
                    }
                }
            }
            catch (Exception)
            {
                // Safe fallback
            }
        }

        public static bool IsRegisteredForStartup()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
                if (key != null)
                {
                    return key.GetValue(AppName) != null;
                }
            }
            catch { }
            return false;
        }
    }
}
