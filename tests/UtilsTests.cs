using Microsoft.Win32;
using RegistryMonitor;
using Xunit;

namespace SchedulerTests
{
    public class UtilsTests
    {
        [Fact]
        public void MissingKeysGiveNullAndMissingValuesTheDefault()
        {
            TestRegistry.Reset();
            string key = TestRegistry.Tasks + @"\helper";

            Assert.Null(Utils.GetRegistryValue(key, "Interval", 5));
            Assert.False(Utils.RegistryValueExist(key, "Interval"));
            Assert.Equal(string.Empty, Utils.GetTKInstallPath());
            Utils.SetRegistryValue(key, "Interval", 1, RegistryValueKind.DWord);
            Assert.Null(TestRegistry.Get(key, "Interval"));

            Utils.CreateRegistryKey(key);
            Assert.Equal(5, Utils.GetRegistryValue(key, "Interval", 5));
            Utils.SetRegistryValue(key, "Interval", 1, RegistryValueKind.DWord);
            Assert.True(Utils.RegistryValueExist(key, "Interval"));
            Assert.Equal(new[] { "helper" }, Utils.GetRegistrySubKeys(TestRegistry.Tasks));

            Utils.RemoveRegistrySubKey("helper");
            Utils.RemoveRegistrySubKey(key);
            Assert.Empty(Utils.GetRegistrySubKeys(TestRegistry.Tasks));
        }
    }
}
