using System;
using System.Threading;
using SchedulerTasksHelper;
using Xunit;

namespace SchedulerTests
{
    public class SchedulerMgrTests
    {
        private readonly LogCapture _log;

        public SchedulerMgrTests()
        {
            TestRegistry.Reset();
            _log = new LogCapture();
        }

        private static void AssertScheduledInMinutes(string key, int minutes)
        {
            long expected = DateTime.UtcNow.AddMinutes(minutes).Ticks;
            Assert.InRange((long)TestRegistry.Get(key, "NextTime"), expected - TimeSpan.TicksPerMinute, expected);
        }

        [Fact]
        public void TaskKeyAddedWhileRunningIsScheduledAndStopEndsTheLoop()
        {
            string key = TestRegistry.Tasks + @"\added";
            using (var scheduler = new RunningScheduler())
            {
                Assert.True(_log.WaitFor("STARTING SCHEDULER PROCESS"));
                TestRegistry.Set(key, "TaskName", TestRegistry.UnsignedProgram, "Parameters", "-x", "Interval", 30);

                Assert.True(TestRegistry.WaitUntil(() => TestRegistry.Get(key, "NextTime") != null));
                AssertScheduledInMinutes(key, 30);
                Assert.True(scheduler.Stop());
            }
            Assert.Equal(1, _log.Count("EXIT event"));
        }

        [Fact]
        public void DueTaskWithUnsignedProgramIsRefusedAndRescheduledByInterval()
        {
            string key = TestRegistry.Tasks + @"\due";
            TestRegistry.Set(key, "TaskName", TestRegistry.UnsignedProgram, "Parameters", "-x", "Interval", 60, "NextTime", 1L);
            using (new RunningScheduler())
            {
                Assert.True(_log.WaitFor("ERROR - keeping:" + key));
            }
            Assert.Equal(1, _log.Count("Error verifying embedded signature of client: " + TestRegistry.UnsignedProgram));
            AssertScheduledInMinutes(key, 60);
        }

        [Fact]
        public void LogonRunsTheRunOnLogonTasksThroughTheSignatureCheck()
        {
            TestRegistry.Set(TestRegistry.Tasks + @"\logon", "TaskName", TestRegistry.UnsignedProgram, "Parameters", "-x", "RunOnLogon", 1);
            using (var scheduler = new RunningScheduler())
            {
                Assert.True(_log.WaitFor("STARTING SCHEDULER PROCESS"));
                Assert.Equal(0, _log.Count("Error verifying embedded signature"));

                scheduler.Mgr.OnUserLogon();
                Assert.True(_log.WaitFor("Error verifying embedded signature of client: " + TestRegistry.UnsignedProgram));
            }
        }

        [Fact]
        public void ResumeWakesTheTimer()
        {
            using (var scheduler = new RunningScheduler())
            {
                Assert.True(_log.WaitFor("Timer has elapsed"));
                scheduler.Mgr.Resume();
                Assert.True(_log.WaitFor("Timer has elapsed", 2));
            }
        }

        [Fact]
        public void StopDuringFirstStartWaitSavesTheRemainingMinutes()
        {
            TestRegistry.Set(TestRegistry.Settings, "OOBE_SERVICE_RUN_COMPLETED", 0);
            TestRegistry.Set(TestRegistry.Tasks, "oobewait", 5);
            var mgr = new SchedulerMgr();
            bool initialized = true;
            var thread = new Thread(() => initialized = mgr.Initialize());
            thread.Start();
            Assert.True(_log.WaitFor("OOBE wait for 300000 ms"));

            mgr.Stop();
            Assert.True(thread.Join(5000));
            Assert.False(initialized);
            Assert.Equal("5", TestRegistry.GetSaved(TestRegistry.Tasks, "remainingoobewait"));
            Assert.Equal(0, TestRegistry.Get(TestRegistry.Settings, "OOBE_SERVICE_RUN_COMPLETED"));
        }

        [Fact]
        public void FinishedFirstStartWaitMarksTheRunCompleted()
        {
            TestRegistry.Set(TestRegistry.Settings, "OOBE_SERVICE_RUN_COMPLETED", 0);
            TestRegistry.Set(TestRegistry.Tasks, "oobewait", 5, "remainingoobewait", 0);
            var mgr = new SchedulerMgr();

            Assert.True(mgr.Initialize());
            Assert.Equal(50, TestRegistry.Get(TestRegistry.Settings, "OOBE_SERVICE_RUN_COMPLETED"));
            mgr.Stop();
            mgr.ScheduleTasks();
        }

        [Fact]
        public void TimerRestartedWhileThePoolIsBusyStillFires()
        {
            var list = new SchedulerTaskList(new AutoResetEvent(false));
            var fired = new AutoResetEvent(false);
            var timer = new SchedulerTimer(list, fired);
            var busy = new ManualResetEvent(false);
            try
            {
                timer.Start(600000);
                Thread.Sleep(200);
                for (int i = 0; i < 64; i++)
                {
                    ThreadPool.QueueUserWorkItem(state => busy.WaitOne());
                }
                timer.ReStart(500);
                busy.Set();
                Assert.True(fired.WaitOne(5000));
            }
            finally
            {
                busy.Set();
                list.Exit();
            }
        }
    }
}
