// Stand-in for Unity's Debug log, Time and the Application members the scripts use.
using System;
using System.Diagnostics;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        internal static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");

        static string Text(object message) => message == null ? "Null" : message.ToString();
        static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                switch (type)
                {
                    case LogType.Log: Console.Out.WriteLine(message); break;
                    case LogType.Warning: Console.Out.WriteLine("Warning: " + message); break;
                    case LogType.Exception: Console.Error.WriteLine(message + "\n" + stackTrace); break;
                    default: Console.Error.WriteLine("Error: " + message); break;
                }
            }
            Application.Raise(message, stackTrace, type);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// This counts from the first use of this Time class, not from the start of the process as
        /// in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        internal static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Always false in this stub; Unity returns true when the code runs inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Loop.RequestQuit();
        internal static void Raise(string message, string stackTrace, LogType type)
        {
            try { logMessageReceived?.Invoke(message, stackTrace, type); }
            catch (Exception e) { Console.Error.WriteLine("Exception in a log handler: " + e); }
        }
    }
}
