using System;
using System.IO;
using System.Linq;
using System.Threading;
using SchedulerTasksHelper;
using Xunit;

namespace SchedulerTests
{
    public class SchedulerTaskListTests
    {
        public SchedulerTaskListTests()
        {
            TestRegistry.Reset();
        }

        private static void AddTask(string name, params object[] namesAndValues)
        {
            TestRegistry.Set(TestRegistry.Tasks + @"\" + name, new object[] { "TaskName", TestRegistry.UnsignedProgram, "Parameters", name }
                .Concat(namesAndValues).ToArray());
        }

        [Fact]
        public void OnlyValidTasksAreReadAndDueOnesComeHighestPriorityFirst()
        {
            TestRegistry.Set(TestRegistry.Tasks, "ProcessWaitTime", 30);
            TestRegistry.Set(TestRegistry.Tasks + @"\noname", "Parameters", "noname", "Interval", 10, "NextTime", 1L);
            TestRegistry.Set(TestRegistry.Tasks + @"\noparameters", "TaskName", TestRegistry.UnsignedProgram, "Interval", 10, "NextTime", 1L);
            AddTask("inactive", "Interval", 10, "Active", 0, "NextTime", 1L);
            AddTask("nointerval", "NextTime", 1L);
            AddTask("logon", "RunOnLogon", 1);
            AddTask("low", "Interval", 10, "Priority", 1, "NextTime", 1L);
            AddTask("high", "Interval", 10, "Priority", 5, "NextTime", 1L);

            var list = new SchedulerTaskList(new AutoResetEvent(false));
            try
            {
                Assert.Equal(15 * 60 * 1000, list.ProcessWaitTimeMs);
                Assert.Equal(new[] { "logon" }, list.getRunOnLogonTasksList().Select(t => t.Parameters));
                var due = list.getElapsedTasksList();
                Assert.Equal(new[] { "high", "low" }, due.Select(t => t.Parameters));
                Assert.Equal(0, list.getNextTimeToRunMs());

                due.ForEach(list.remove);
                Assert.Equal(Int64.MaxValue, list.getNextTimeToRunMs());
            }
            finally
            {
                list.Exit();
            }
        }

        [Fact]
        public void UpdaterTaskIsWrittenWhenTheInstallPathIsKnown()
        {
            TestRegistry.Set(TestRegistry.InstallInfo, "InstallDir", "/opt/product");
            string key = TestRegistry.Tasks + @"\" + TestRegistry.Constant<string>(typeof(SchedulerTaskList), "UPDATE_TASK");

            var list = new SchedulerTaskList(new AutoResetEvent(false));
            try
            {
                Assert.True(TestRegistry.WaitUntil(() => TestRegistry.Get(key, "Interval") != null));
                Assert.Equal(Path.Combine("/opt/product", TestRegistry.Constant<string>(typeof(SchedulerTaskList), "UPDATE_TASK_NAME")),
                    TestRegistry.Get(key, "TaskName"));
                Assert.Equal(720, TestRegistry.Get(key, "Interval"));
            }
            finally
            {
                list.Exit();
            }
        }
    }
}
