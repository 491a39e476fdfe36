using System.Collections;
using System.Reflection;
using Xunit;

namespace GhostSetup.Tests
{
    public class PingTests
    {
        /// <summary>
        /// Reads an instance field by name, public or not; RunTests uses it too. An unknown name
        /// makes GetField return null, so the GetValue call throws.
        /// </summary>
        internal static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void EveryRowPingsTheAddressTheSettingNames()
        {
            Store.UseFolder(ProgramTests.TempDir());
            Store.Set("pingTarget", "127.0.0.1");
            var home = new HomeView(new Plan());
            typeof(HomeView).GetMethod("StartPing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(home, null);
            // Until is the wait from HomeTests. The next line asserts the same condition, so the
            // test fails there if the wait ended without it.
            HomeTests.Until(() => (int)Field(home, "pingState") == 2);
            Assert.Equal(2, (int)Field(home, "pingState"));
            var rows = (IList)Field(home, "pings");
            Assert.True(rows.Count >= 3);
            foreach (object row in rows)
            {
                Assert.Equal("127.0.0.1", (string)Field(row, "Target"));
                Assert.Equal(8, (int)Field(row, "Got"));
            }
        }
    }
}
