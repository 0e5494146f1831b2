// Stand-in for the Unity engine's profiling, frame timing, JSON utility and the namespaces src imports
// (UnityEngine.Rendering, Unity.Collections). What the stand-in cannot measure it reports as unsupported.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public partial struct FrameTiming
    {
        public ulong cpuTimeFrameComplete;
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static partial class FrameTimingManager
    {
        // No GPU or frame timing is measured here.
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        // Public fields are read by name; missing ones keep their defaults. Malformed JSON throws
        // ArgumentException, as the engine does.
        public static T FromJson<T>(string json)
        {
            try { return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options); }
            catch (JsonException error) { throw new ArgumentException(error.Message, error); }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        // Managed heap in use.
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        // The stand-in has no native allocator or graphics driver: nothing is allocated there.
        public static long GetTotalAllocatedMemoryLong() => 0;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0 }
}

namespace Unity.Collections
{
    public enum Allocator { None = 1 }
}
