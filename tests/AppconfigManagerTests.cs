/*
 * Checks how AppconfigManager turns stored text into typed values with defaults. GetAppSetting
 * reads appSettings that a Settings scope puts in place and restores on dispose. GetConfig reads
 * an attribute at an element path of the test host's own config.
 */
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class AppconfigManagerTests
    {
        [Fact]
        public void AppSettingsFallBackToTheirDefaults()
        {
            using (new Settings("text", "abc", "empty", "", "yes", "true", "upper", "True", "number", "12", "word", "abc", "big", "99999999999"))
            {
                Assert.Equal("abc", AppconfigManager.GetAppSetting("text", "d"));
                Assert.Equal("d", AppconfigManager.GetAppSetting("empty", "d"));
                Assert.Equal("d", AppconfigManager.GetAppSetting("none", "d"));

                Assert.True(AppconfigManager.GetAppSetting("yes", false));
                // Only the lower-case "true" reads as true: "True" gives false, not the default
                // true that was passed.
                Assert.False(AppconfigManager.GetAppSetting("upper", true));
                Assert.True(AppconfigManager.GetAppSetting("none", true));

                Assert.Equal(12, AppconfigManager.GetAppSetting("number", 3));
                Assert.Equal(3, AppconfigManager.GetAppSetting("word", 3));
                // 99999999999 does not fit in an int, so it falls back to the default just as
                // "abc" does.
                Assert.Equal(3, AppconfigManager.GetAppSetting("big", 3));
                Assert.Equal(3, AppconfigManager.GetAppSetting("none", 3));
            }
        }

        /// <summary>
        /// GetConfig reads the running executable's .config: here the test host's.
        /// </summary>
        [Fact]
        public void GetConfigReadsAnAttributeOfTheExecutablesConfig()
        {
            Assert.Equal("v4.0", AppconfigManager.GetConfig("configuration/startup/supportedRuntime", "version", "d"));
            Assert.Equal("d", AppconfigManager.GetConfig("configuration/startup/none", "version", "d"));
            Assert.Equal("d", AppconfigManager.GetConfig("configuration/startup/supportedRuntime", "none", "d"));

            Assert.Equal(1, AppconfigManager.GetConfig("configuration/runtime/legacyUnhandledExceptionPolicy", "enabled", 7));
            // The attribute that reads as "v4.0" in the string overload cannot parse as an int, so
            // the int overload returns its default 7.
            Assert.Equal(7, AppconfigManager.GetConfig("configuration/startup/supportedRuntime", "version", 7));
        }
    }
}
