/*
 * Turns launching at login on or off through a value in the current user's Run registry key that
 * holds this executable's path.
 */
using Microsoft.Win32;
using UnityEngine;

public static class WindowsAutoStart
{
    private const string REGISTRY_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string APP_NAME = "MeowMyCrop";

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, false))
            {
                if (key == null)
                    return false;

                // Any non-empty string counts as enabled; the path itself is not checked.
                return !string.IsNullOrEmpty(key.GetValue(APP_NAME) as string);
            }
        }
        catch
        {
            return false;
        }
    }

    public static bool SetAutoStart(bool enable)
    {
        try
        {
            // Opened writable without creating it, so a missing Run key returns false.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
            {
                if (key == null)
                    return false;

                if (enable)
                {
                    string appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                    // The path is quoted so that spaces inside it keep it a single command.
                    key.SetValue(APP_NAME, $"\"{appPath}\"");
                }
                else
                {
                    // The false argument means no error is raised if the value is already absent.
                    key.DeleteValue(APP_NAME, false);
                }
                return true;
            }
        }
        catch
        {
            return false;
        }
    }
}
