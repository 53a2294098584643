using System;
using System.IO;
using SchedulerTasksHelper;
using Xunit;

namespace SchedulerTests
{
    public class CreateProcessUserTests
    {
        [Fact]
        public void LaunchUserProcessRunsTheCommandLineInTheUserSession()
        {
            string file = Path.Combine(Path.GetTempPath(), "launched-" + Guid.NewGuid().ToString("N"));

            Assert.True(CreateProcessUser.IsUserSessionActive());
            Assert.True(CreateProcessUser.LaunchUserProcess(null, "echo launched > " + file, null, true));
            Assert.True(TestRegistry.WaitUntil(() => File.Exists(file) && File.ReadAllText(file) == "launched\n", 5000));
            File.Delete(file);
        }
    }
}
