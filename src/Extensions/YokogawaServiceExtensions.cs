/*
 * Service helpers that stop every process with the name given in settings and check that files
 * exist. GetFlashFile reads a path from the model data by column name. It rejects both an empty
 * value and a path that is not on disk, so a caller gets either an existing file or an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Manager;
using Serilog;
using YokogawaManager.Models;
using Resource = YokogawaManager.Properties.Resource;

namespace YokogawaManager.Extensions;

internal static class YokogawaServiceExtensions
{
    internal static void KillProcesses()
    {
        var processes = Process.GetProcessesByName(SettingsManager.Instance.GetNode<YokogawaSettings>(YokogawaSettings.Node).NetImpressProcessName);
        // A kill that fails is logged and the loop moves on, so one process that cannot be stopped
        // does not block the rest.
        foreach (var process in processes)
        {
            Log.Debug("Killing process {ProcessName}", process.ProcessName);
            try
            {
                process.Kill();
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not kill process {ProcessName}", process.ProcessName);
            }
        }
    }

    /// <summary>
    /// Returns nothing, and a missing file is signalled only by FileNotFoundException.
    /// </summary>
    internal static void FileExists(this string filename)
    {
        if (!File.Exists(filename))
            throw new FileNotFoundException($"File '{filename}' does not exist.");
    }

    internal static string GetFlashFile(this ITEModelDataProvider modelReader, string columnName)
    {
        var result = modelReader.ReadModelParameters(columnName);
        if (string.IsNullOrEmpty(result))
            throw new InvalidOperationException($"Flash {Resource.FileNameNotFound} {Resource.In.ToLower()} {Resource.CurrentScript.ToLower()} {Resource.At.ToLower()} {Resource.Column.ToLower()} {columnName}.");

        if (!File.Exists(result))
            throw new InvalidOperationException($"{Resource.FileName} '{result}' {Resource.DoesNotExist.ToLower()}");

        return result;
    }
}
