// Stand-in for the Unity engine: scene loading, attributes, analytics and the other small namespaces the game names.
using System;
using System.Collections.Generic;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        /// <summary>
        /// The old name is dropped here; Unity keeps it in the attribute's oldName property.
        /// </summary>
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : userMessage + "\n" + message)
        {
        }
    }
}

namespace UnityEngine.Profiling
{
    // the game only names this namespace
    internal static class Profiler
    {
    }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        public static bool enableCaptureExceptions { get; set; }
    }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult
    {
        Ok
    }

    // nothing is sent
    public static class AnalyticsEvent
    {
        public static AnalyticsResult LevelStart(string levelName, IDictionary<string, object> eventData = null) => AnalyticsResult.Ok;

        public static AnalyticsResult LevelUp(string name, IDictionary<string, object> eventData = null) => AnalyticsResult.Ok;

        public static AnalyticsResult LevelComplete(string levelName, IDictionary<string, object> eventData = null) => AnalyticsResult.Ok;

        public static AnalyticsResult LevelFail(string levelName, IDictionary<string, object> eventData = null) => AnalyticsResult.Ok;

        public static AnalyticsResult FirstInteraction(string actionId = null, IDictionary<string, object> eventData = null) => AnalyticsResult.Ok;
    }
}
