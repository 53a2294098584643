using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using SchedulerTasksHelper;
using Xunit;

// The timer handle is static and the registry is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchedulerTests
{
    /// <summary>
    /// Mono's registry, kept in a fresh folder of this test run, with the keys the scheduler reads.
    /// </summary>
    static class TestRegistry
    {
        /// <summary>The Tasks key; the Settings and install-path keys stand beside it.</summary>
        public static readonly string Tasks = Constant<string>(typeof(SchedulerTaskList), "TASK_KEY_PATH");
        private static readonly string Product = Tasks.Substring(0, Tasks.LastIndexOf('\\'));
        public static readonly string Settings = Product + @"\Settings";
        public static readonly string InstallInfo = Product + @"\InstallInfo";

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "scheduler-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>Empties the product's keys and leaves an empty Tasks key; every test starts here.</summary>
        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Product, false);
            Registry.LocalMachine.CreateSubKey(Tasks).Close();
        }

        /// <summary>A private constant of the scheduler's code.</summary>
        public static T Constant<T>(Type type, string name)
        {
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>Writes name/value pairs: an int as DWORD, a long as QWORD, else a string.</summary>
        public static void Set(string keyPath, params object[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    object value = namesAndValues[i + 1];
                    key.SetValue((string)namesAndValues[i], value,
                        value is int ? RegistryValueKind.DWord : value is long ? RegistryValueKind.QWord : RegistryValueKind.String);
                }
            }
        }

        public static object Get(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>A value as another process reads it: from the key's values.xml in the registry folder.</summary>
        public static string GetSaved(string keyPath, string name)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine",
                keyPath.Replace('\\', '/').ToLowerInvariant(), "values.xml");
            XElement value = File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)
                : null;
            return value == null ? null : value.Value;
        }

        /// <summary>An existing program with no signature: the check must refuse it.</summary>
        public static string UnsignedProgram
        {
            get { return typeof(TestRegistry).Assembly.Location; }
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            for (int waited = 0; !condition(); waited += 50)
            {
                if (waited >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>Collects what the scheduler logs to "schedulerLog".</summary>
    sealed class LogCapture : Target
    {
        private readonly List<string> _lines = new List<string>();

        public LogCapture()
        {
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, this, "schedulerLog");
            LogManager.Configuration = config;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            lock (_lines)
            {
                _lines.Add(logEvent.FormattedMessage);
            }
        }

        public int Count(string text)
        {
            lock (_lines)
            {
                return _lines.Count(line => line.Contains(text));
            }
        }

        public bool WaitFor(string text, int count = 1, int timeoutMs = 10000)
        {
            return TestRegistry.WaitUntil(() => Count(text) >= count, timeoutMs);
        }
    }

    /// <summary>SchedulerMgr as the service drives it: Initialize, then ScheduleTasks on a thread.</summary>
    sealed class RunningScheduler : IDisposable
    {
        public readonly SchedulerMgr Mgr = new SchedulerMgr();
        private readonly Thread _thread;

        public RunningScheduler()
        {
            _thread = new Thread(() =>
            {
                Mgr.Initialize();
                Mgr.ScheduleTasks();
            });
            _thread.Start();
        }

        /// <summary>True when Stop ends ScheduleTasks.</summary>
        public bool Stop()
        {
            Mgr.Stop();
            return _thread.Join(10000);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
