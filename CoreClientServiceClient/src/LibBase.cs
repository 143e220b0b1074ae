using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Base
{
    public static class FileHelper
    {
        /// <summary>
        /// A missing file or folder is no failure. With throwError false a failure goes to errorLog instead.
        /// </summary>
        public static Task DeleteFileAsync(string path, Action<string> errorLog = null, bool throwError = true)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (!throwError)
            {
                errorLog?.Invoke($"Delete {path} failed: {e.Message}");
            }

            return Task.CompletedTask;
        }

        public static Task DeleteDirectoryAsync(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }

            return Task.CompletedTask;
        }
    }

    public static class DirectoryHelper
    {
        public static void CopyFolder(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            }

            foreach (var dir in Directory.GetDirectories(src))
            {
                CopyFolder(dir, Path.Combine(dst, Path.GetFileName(dir)));
            }
        }
    }

    public static class OtherExtensions
    {
        private static int _counter;

        /// <summary>
        /// The time, then a number that differs on every call, so two calls in one millisecond differ.
        /// </summary>
        public static string GetTimeStampString()
        {
            return $"{DateTime.Now:yyyyMMddHHmmssfff}_{Interlocked.Increment(ref _counter)}";
        }

        public static string GetNotExistFilePath(this string path) => GetNotExistPath(path, File.Exists);

        public static string GetNotExistDirPath(this string path) => GetNotExistPath(path, Directory.Exists);

        /// <summary>
        /// Percent of total; an empty total counts as done.
        /// </summary>
        public static double GetProgressPercent(this long size, long total)
        {
            return total <= 0 ? 100 : size * 100d / total;
        }

        /// <summary>
        /// The path itself when free, else "name(1).ext", "name(2).ext", … whichever is free first.
        /// </summary>
        private static string GetNotExistPath(string path, Func<string, bool> exists)
        {
            var res = path;
            for (var i = 1; exists(res); i++)
            {
                res = Path.Combine(Path.GetDirectoryName(path) ?? "", $"{Path.GetFileNameWithoutExtension(path)}({i}){Path.GetExtension(path)}");
            }

            return res;
        }
    }

    /// <summary>
    /// Runs posted actions at most once per interval; a later post replaces a waiting one, and the
    /// one still waiting runs at Dispose.
    /// </summary>
    public sealed class RateAction : IDisposable
    {
        private readonly int _interval;
        private readonly Stopwatch _watch = new Stopwatch();
        private Action _waiting;

        public RateAction(int interval)
        {
            _interval = interval;
        }

        public void Post(Action action)
        {
            if (_watch.IsRunning && _watch.ElapsedMilliseconds < _interval)
            {
                _waiting = action;
                return;
            }

            _waiting = null;
            _watch.Restart();
            action();
        }

        public void Dispose()
        {
            _waiting?.Invoke();
            _waiting = null;
        }
    }

    public static class HardwareHelper
    {
        /// <summary>
        /// This machine's name, the MAC of its first network card, and a code derived from both.
        /// </summary>
        public static (string code, string mac, string computerName) GetHardwareInformation()
        {
            var computerName = Environment.MachineName;
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0) ?? "";
            var code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(computerName + "|" + mac)))[..16];
            return (code, mac, computerName);
        }
    }
}
