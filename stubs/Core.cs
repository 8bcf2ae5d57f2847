// Stand-in for the host platform's core (SDM.Core.*), which no registry serves, with the host's
// console log and alarm system. Only the members that the plug-in, the example and the tests call.
using System.IO;
using Prism.Events;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;

namespace SDM.Core.Enums
{
    /// <summary>Ordered by severity, lowest first.</summary>
    public enum AlarmLevel
    {
        Info,
        Minor,
        Major,
        Critical,
        EmergencyStop,
    }
}

namespace SDM.Core.Models
{
    public sealed class Alarm
    {
        public AlarmLevel Level { get; init; }
    }

    public sealed record EqpCommandResult(string Reference, bool IsSuccess, string Code, string Message)
    {
        public static EqpCommandResult Succeeded(string reference, string code, string message) => new(reference, true, code, message);

        public static EqpCommandResult Rejected(string reference, string code, string message) => new(reference, false, code, message);

        public static EqpCommandResult Failed(string reference, string code, string message) => new(reference, false, code, message);
    }
}

namespace SDM.Core.Events
{
    public enum AlarmChangeKind
    {
        Added,
        Updated,
        Removed,
    }

    public sealed record AlarmChangedEvent(AlarmChangeKind Kind, Alarm Alarm);
}

namespace SDM.Core.Cfg
{
    /// <summary>Names the configuration section and key that an options class is read from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }
}

namespace SDM.Core.Diagnostics
{
    /// <summary>
    /// Lets the first failure of a key (or a new message) through and counts the repeats, then
    /// reports the recovery once with that count.
    /// </summary>
    public sealed class FailureLogGate
    {
        private readonly Dictionary<string, (string Message, int Suppressed)> _failures = new();

        public bool ShouldLog(string message, string key = "")
        {
            lock (_failures)
            {
                if (_failures.TryGetValue(key, out var failure) && failure.Message == message)
                {
                    _failures[key] = (message, failure.Suppressed + 1);
                    return false;
                }

                _failures[key] = (message, failure.Suppressed);
                return true;
            }
        }

        public bool Recovered(out int suppressed, string key = "")
        {
            lock (_failures)
            {
                suppressed = _failures.Remove(key, out var failure) ? failure.Suppressed : 0;
                return failure.Message is not null;
            }
        }
    }
}

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception? exception = null);
    }

    public interface IAlarmSystem
    {
        IReadOnlyList<Alarm> GetActiveAlarms();
    }

    /// <summary>The host's log, written a line an entry to the console or to the given writer.</summary>
    public sealed class ConsoleLogService(TextWriter? writer = null) : ILogService
    {
        private readonly TextWriter _writer = writer ?? Console.Out;

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message, Exception? exception = null)
            => Write("ERROR", exception is null ? message : $"{message} ({exception.GetType().Name})");

        private void Write(string level, string message)
        {
            lock (_writer)
            {
                _writer.WriteLine($"[{level}] {message}");
            }
        }
    }

    /// <summary>The host's alarm list: raising and clearing alarms publishes AlarmChangedEvent.</summary>
    public sealed class AlarmSystem(IEventAggregator eventBus) : IAlarmSystem
    {
        private readonly List<Alarm> _active = new();

        public IReadOnlyList<Alarm> GetActiveAlarms()
        {
            lock (_active)
            {
                return _active.ToArray();
            }
        }

        public void Raise(AlarmLevel level)
        {
            var alarm = new Alarm { Level = level };
            lock (_active)
            {
                _active.Add(alarm);
            }

            eventBus.GetEvent<PubSubEvent<AlarmChangedEvent>>().Publish(new AlarmChangedEvent(AlarmChangeKind.Added, alarm));
        }

        public void Clear()
        {
            foreach (Alarm alarm in GetActiveAlarms())
            {
                lock (_active)
                {
                    _active.Remove(alarm);
                }

                eventBus.GetEvent<PubSubEvent<AlarmChangedEvent>>().Publish(new AlarmChangedEvent(AlarmChangeKind.Removed, alarm));
            }
        }
    }
}
