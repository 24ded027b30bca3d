/*
 * Appends timestamped debug messages to one log file under ~/Logs and lets callers clear it or
 * read its bytes. A single static semaphore, shared by every instance, keeps writes, deletes and
 * reads from overlapping. The path is resolved once through the engine's file provider and cached
 * in a static field. File errors are swallowed.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Gorgias.Logger;

public class ZENDATRALogger
{
    /// <summary>
    /// 10 MB, which is 10,485,760 bytes.
    /// </summary>
    private const long MaxLogFileSizeBytes = 1024 * 1024 * 10;   

    private static readonly SemaphoreSlim _logLock = new(1, 1);

    private readonly bool _showDebugInfo;

    /// <summary>
    /// Computed on the first call, so the engine container must already be able to resolve
    /// INopFileProvider by then.
    /// </summary>
    private static string _logFileFullPath = null;


    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    #region Utility

    private static string GetLogFileFullPath()
    {
        if (_logFileFullPath is null)
        {
			// Removes "Misc." from the system name and falls back to "Gorgias" if nothing is left.
			string logFileName = GorgiasDefaults.SystemName.Replace("Misc.", "");

			if (logFileName.Length == 0)
			{
				logFileName = "Gorgias";
			}

			_logFileFullPath = EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/Logs/" + logFileName + ".log");
        }

        return _logFileFullPath;
    }

    #endregion


    /// <summary>
    /// Log Gorgias API message
    /// </summary>
    /// <param name="message">The Gorgias API message</param>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            //ignore 
            if (!_showDebugInfo)
            {
                // When debug output is off, nothing is written.
                return;
            }

            message = string.Format("[{0}] {1}{2}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), Environment.NewLine, message);

            await _logLock.WaitAsync();
            try
            {
                FileInfo logFile = new(GetLogFileFullPath());

                // The size is checked before appending, so the file can pass the limit by one
                // message. Once over, all of its history is deleted rather than rotated.
                if (logFile.Exists && logFile.Length > MaxLogFileSizeBytes)
                {
                    logFile.Delete();
                }

                using FileStream fs = new(logFile.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                using StreamWriter sw = new(fs);

                await sw.WriteLineAsync(message);
            }
            finally
            {
                _logLock.Release();
            }
        }
        catch
        {
            //ignore
        }
    }

    /// <summary>
    /// Clear file with log
    /// </summary>
    public void ClearLogFile()
    {
        // Blocks the calling thread, unlike the async wait in the other methods.
        _logLock.Wait();

        try
        {
            FileInfo logFile = new(GetLogFileFullPath());

            if (logFile.Exists)
            {
                logFile.Delete();
            }
        }
        catch
        {
            //ignore
        }
        finally
        {
            _logLock.Release();
        }
    }

    public string GetLogFilePath()
    {
        return GetLogFileFullPath();
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _logLock.WaitAsync();
        
        try
        {
            string path = GetLogFileFullPath();

            // Callers get null both when the file is missing and when reading fails.
            if (!File.Exists(path))
            {
                return null;
            }

            return await File.ReadAllBytesAsync(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            _logLock.Release();
        }
    }

}
