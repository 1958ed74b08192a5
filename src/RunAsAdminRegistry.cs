/*
 * Reads and toggles a RUNASADMIN token in the current user's compatibility-layers registry value,
 * whose value name is the running executable's full path. IsEnabled and SetEnabled both resolve
 * that path, read the space-separated token string and test it with ContainsRunAsAdmin. SetEnabled
 * then builds a new string with AddRunAsAdmin or RemoveRunAsAdmin and either writes it back or
 * deletes the value, keeping any other tokens.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using UnityEngine;

public static class RunAsAdminRegistry
{
    private const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string RunAsAdminToken = "RUNASADMIN";

    public static bool IsEnabled()
    {
        try
        {
            // The key is opened read-only, and a missing key means the token cannot be present, so
            // the result is false.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            if (key == null)
                return false;

            string value = key.GetValue(GetExecutablePath()) as string;
            return ContainsRunAsAdmin(value);
        }
        catch
        {
            return false;
        }
    }

    public static bool SetEnabled(bool enable)
    {
        try
        {
            // CreateSubKey opens the key or creates it when absent, so enabling works even when
            // the key has never existed.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, true);
            if (key == null)
                return false;

            string executablePath = GetExecutablePath();
            string currentValue = key.GetValue(executablePath) as string;
            // If the value is already in the requested state, the method reports success without
            // rewriting it.
            if (ContainsRunAsAdmin(currentValue) == enable)
                return true;

            string newValue = enable
                ? AddRunAsAdmin(currentValue)
                : RemoveRunAsAdmin(currentValue);

            // Removing the last token yields an empty string, e.g. "~ RUNASADMIN" becomes empty,
            // so the value is deleted rather than stored blank. The false argument means no
            // exception is thrown if the value is already gone.
            if (string.IsNullOrWhiteSpace(newValue))
            {
                key.DeleteValue(executablePath, false);
            }
            else
            {
                key.SetValue(executablePath, newValue);
            }

            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError("Failed to update admin mode: " + exception.Message);
            return false;
        }
    }

    private static string GetExecutablePath()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.MainModule.FileName;
    }

    /// <summary>
    /// Matches whole space-separated tokens case-insensitively, so "runasadmin" counts but
    /// "RUNASADMINX" does not. Null or blank input gives false.
    /// </summary>
    private static bool ContainsRunAsAdmin(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++)
        {
            if (string.Equals(tokens[i], RunAsAdminToken, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string AddRunAsAdmin(string value)
    {
        string normalizedValue = NormalizeValue(value);
        if (ContainsRunAsAdmin(normalizedValue))
            return normalizedValue;

        // An empty value gets a leading "~" token before RUNASADMIN; otherwise the token is
        // appended, e.g. "~ X" becomes "~ X RUNASADMIN".
        return string.IsNullOrEmpty(normalizedValue)
            ? "~ " + RunAsAdminToken
            : normalizedValue + " " + RunAsAdminToken;
    }

    private static string RemoveRunAsAdmin(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var remainingTokens = new List<string>();

        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i].Trim();
            if (string.IsNullOrEmpty(token))
                continue;
            if (string.Equals(token, RunAsAdminToken, StringComparison.OrdinalIgnoreCase))
                continue;

            remainingTokens.Add(token);
        }

        if (remainingTokens.Count == 0)
            return string.Empty;

        // A value left holding only "~" carries no other token, so it is returned as empty and the
        // caller deletes the value.
        if (remainingTokens.Count == 1 && remainingTokens[0] == "~")
            return string.Empty;

        return string.Join(" ", remainingTokens);
    }

    /// <summary>
    /// Collapses runs of spaces and trims each token, so "~  A " becomes "~ A".
    /// </summary>
    private static string NormalizeValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var normalizedTokens = new List<string>();

        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i].Trim();
            if (!string.IsNullOrEmpty(token))
                normalizedTokens.Add(token);
        }

        return string.Join(" ", normalizedTokens);
    }
}
