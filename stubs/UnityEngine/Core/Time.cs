// Stand-in for UnityEngine (not Unity): Time, yield instructions, Debug, Application, SystemInfo.
using System;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)fixedTimeAsDouble;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static double fixedTimeAsDouble => Engine.Clock;
        public static double timeAsDouble => Engine.Clock;
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float realtimeSinceStartup => time;
        public static float timeSinceLevelLoad => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.Frame;
        public static bool inFixedTimeStep => Engine.InFixedStep;
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal System.Collections.IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log(message?.ToString());
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Engine.Log("Warning: " + message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Engine.Log("Error: " + message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Engine.Log(exception.ToString());
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    public static class Application
    {
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = 60;
        public static string version => "1.0";
        public static event Action onBeforeRender;
        public static event Action quitting;
    }

    public static class SystemInfo
    {
        /// A windowed game: any device but Null.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Enum.GetValues(typeof(Rendering.GraphicsDeviceType)).Cast<Rendering.GraphicsDeviceType>().First(v => v.ToString() != "Null");
        public static bool supportsComputeShaders => false;
        public static int processorCount => Environment.ProcessorCount;
    }
}
