/*
 * Appends timestamped lines tagged with a component name to one log file, serialised by a lock per
 * instance. On the first Log call of each instance it first shrinks an oversized file. Every
 * failure is swallowed, so logging never throws to callers.
 */
using System.Text;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// File-backed logger with automatic rotation at startup. Truncates to the last 1000 lines at >512KB.
/// </summary>
public sealed class RotatingFileLogger : ILauncherLogger
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private readonly string _logPath;
    private readonly object _sync = new();
    private bool _rotated;

    public RotatingFileLogger(string logPath)
    {
        _logPath = logPath;
    }

    public void Log(string component, string message)
    {
        lock (_sync)
        {
            try
            {
                // The flag is set before rotating, so rotation runs at most once per instance and
                // a failed attempt is not retried.
                if (!_rotated)
                {
                    _rotated = true;
                    RotateIfNeeded();
                }

                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{component}] {message}{Environment.NewLine}";
                File.AppendAllText(_logPath, line, Utf8NoBom);
            }
            catch
            {
                // Logging must never disrupt the caller.
            }
        }
    }

    private void RotateIfNeeded()
    {
        try
        {
            var info = new FileInfo(_logPath);
            if (!info.Exists || info.Length <= 512 * 1024)
            {
                return;
            }

            var lines = File.ReadAllLines(_logPath, Encoding.UTF8);
            var tail = lines.Length > 1000 ? lines[^1000..] : lines;
            File.WriteAllLines(_logPath, tail, Utf8NoBom);
        }
        catch
        {
            // Rotation is best-effort.
        }
    }
}
