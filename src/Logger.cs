using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes timestamped lines to a log file under the data folder and to the engine's log.
/// </summary>
public class Logger
{
    public static readonly Logger instance = new Logger();

    private static readonly object fileLock = new object();
    private string fileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

    public string LogFilePath
    {
        get { return Path.Combine(GetLogsDirectory(), fileName + ".log"); }
    }

    public static string GetLogsDirectory()
    {
        string dir = Path.Combine(Application.persistentDataPath, "logs");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The log file becomes &lt;logs&gt;/&lt;name&gt;.log from the next line on.
    /// </summary>
    public static void SetFileName(string name)
    {
        instance.fileName = name;
    }

    public static void Log(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        Debug.Log(line);
        lock (fileLock)
        {
            File.AppendAllText(instance.LogFilePath, line + Environment.NewLine);
        }
    }
}
