// Stand-in for Unity's ScreenCapture and SystemInfo: there is no frame to capture and no graphics device.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered, so there is no frame to write: no file is created.</summary>
        public static void CaptureScreenshot(string filename) { }
    }

    public static class SystemInfo
    {
        static string processor;

        public static string graphicsDeviceName => "none (stand-in)";

        /// <summary>The CPU model as the OS reports it (/proc/cpuinfo on Linux), else the architecture.</summary>
        public static string processorType => processor ??= DescribeProcessor();

        static string DescribeProcessor()
        {
            try
            {
                if (File.Exists("/proc/cpuinfo"))
                    foreach (var line in File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name", StringComparison.Ordinal) && line.Contains(':'))
                            return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var id = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (!string.IsNullOrEmpty(id)) return id;
            return $"{RuntimeInformation.ProcessArchitecture} ({Environment.ProcessorCount} threads)";
        }
    }
}
