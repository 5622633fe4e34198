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
        /// <summary>
        /// Always the fixed step, and timeScale is never applied here; Unity's deltaTime is the
        /// frame time, scaled by timeScale.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.Frame;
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
        public static void LogWarning(object message) => Engine.Log("Warning: " + message);
        public static void LogError(object message) => Engine.Log("Error: " + message);
        public static void LogException(Exception exception) => Engine.Log(exception.ToString());
    }

    public static class Application
    {
        /// <summary>
        /// Fixed here; Unity reports the actual batch mode and focus.
        /// </summary>
        public static bool isBatchMode => false;
        public static bool isFocused => true;
    }

    public static class SystemInfo
    {
        /// A windowed game: any device but Null.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Enum.GetValues(typeof(Rendering.GraphicsDeviceType)).Cast<Rendering.GraphicsDeviceType>().First(v => v.ToString() != "Null");
    }
}
