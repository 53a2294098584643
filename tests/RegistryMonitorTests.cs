using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SchedulerTests
{
    public class RegistryMonitorTests
    {
        [Fact]
        public void RaisesRegChangedForValuesAndSubkeysAndNotAfterDispose()
        {
            TestRegistry.Reset();
            string watched = TestRegistry.Tasks + @"\watched";
            var changed = new AutoResetEvent(false);
            var monitor = new RegistryMonitor.RegistryMonitor(RegistryHive.LocalMachine, watched);
            monitor.RegChanged += (sender, e) => changed.Set();
            monitor.Start();

            TestRegistry.Set(watched, "Value", 1);
            Assert.True(changed.WaitOne(5000));
            TestRegistry.Set(watched, "Value", 2);
            Assert.True(changed.WaitOne(5000));
            Registry.LocalMachine.CreateSubKey(watched + @"\child").Close();
            Assert.True(changed.WaitOne(5000));
            Assert.False(changed.WaitOne(1500));

            monitor.Dispose();
            TestRegistry.Set(watched, "Value", 3);
            Assert.False(changed.WaitOne(2500));
        }
    }
}
