using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DraraRa.Service.Helpers
{
    /// <summary>
    /// Hands paths and URLs to the desktop: Explorer/default browser on Windows, "open" on macOS,
    /// xdg-open on Linux.
    /// </summary>
    public static class OSHelper
    {
        public static void OpenPathInFileManager(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Start("explorer.exe", path);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Start("open", path);
            }
            else
            {
                // Any platform other than Windows or macOS is handled with xdg-open.
                Start("xdg-open", path);
            }
        }

        public static void OpenUrlInBrowser(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the URL itself is shell-executed, which opens the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Start("open", url);
            }
            else
            {
                Start("xdg-open", url);
            }
        }

        /// <summary>
        /// The {os} and {architecture} segments of the update server's URLs.
        /// </summary>
        public static (string os, string architecture) GetInstallerVars()
        {
            // null on any platform not listed here; callers must allow for that.
            string os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "mac"
                : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux"
                : null;
            string architecture = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                Architecture.Arm => "arm",
                _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
            };
            return (os, architecture);
        }

        /// <summary>
        /// ArgumentList passes the path or URL as one argument, so spaces need no quoting.
        /// </summary>
        private static void Start(string fileName, string argument)
        {
            var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
            startInfo.ArgumentList.Add(argument);
            // Disposing releases only the Process handle; it does not wait for or stop the
            // program.
            using var process = Process.Start(startInfo);
        }
    }
}
