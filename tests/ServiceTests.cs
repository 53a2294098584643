using System;
using System.IO;
using System.Reflection;
using System.Threading;
using NLog;
using NLog.Config;
using SchedulerService;
using Xunit;

namespace SchedulerTests
{
    public class ServiceTests
    {
        /// <summary>Service1 with the service host's start and stop calls.</summary>
        private sealed class HostedService : Service1
        {
            public void StartService()
            {
                OnStart(null);
            }

            public void StopService()
            {
                OnStop();
            }
        }

        private static string ReadLog(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ServiceRunsTheSchedulerUntilStoppedAndLogsUnderItsFolder()
        {
            TestRegistry.Reset();
            string key = TestRegistry.Tasks + @"\due";
            TestRegistry.Set(key, "TaskName", TestRegistry.UnsignedProgram, "Parameters", "-x", "Interval", 60, "NextTime", 1L);
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "scheduler.log");
            File.Delete(logFile);
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));
            var service = new HostedService();

            service.StartService();
            Assert.True(TestRegistry.WaitUntil(() => ReadLog(logFile).Contains("ERROR - keeping:" + key), 30000));
            service.StopService();
            Assert.True(TestRegistry.WaitUntil(() => ReadLog(logFile).Contains("Exit from Thread"), 5000));
            Assert.Contains("disposing " + key, ReadLog(logFile));
        }

        [Fact]
        public void StopDuringTheFirstPauseEndsTheThreadBeforeTheSchedulerStarts()
        {
            TestRegistry.Reset();
            var log = new LogCapture();
            var service = new HostedService();

            service.StartService();
            service.StopService();
            var thread = (Thread)typeof(Service1).GetField("SchedulerServiceThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(thread.Join(5000));
            Assert.Equal(0, log.Count("starting thread"));
        }
    }
}
