/*
 * Checks the site time endpoints against this machine's clock: formatted time, the empty-format
 * fallback and GetSiteDate's millisecond value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static ObneBex.Tests.Service;

namespace ObneBex.Tests
{
    public class SiteTests
    {
        [Fact]
        public void SiteTimeAsStringUsesTheFormatAndLogsTheCall()
        {
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)Call("GetSiteTimeAsString", new { dtFormat = "yyyy-MM-dd" }));
            // The call must also leave a .log file under the working eventlog folder recording it.
            Assert.Contains(Directory.GetFiles(Path.Combine(Work, "eventlog"), "*.log", SearchOption.AllDirectories),
                f => File.ReadAllText(f).Contains("GetSiteTimeAsString called"));
        }

        [Fact]
        public void SiteTimeAsStringFallsBackToG()
        {
            string time = (string)Call("GetSiteTimeAsString", new { dtFormat = "" });
            // An empty format must still give a parseable local time within a minute of now.
            Assert.True(DateTime.Now - DateTime.Parse(time, CultureInfo.InvariantCulture) < TimeSpan.FromMinutes(1), time);
            Assert.Contains(' ', time);
        }

        [Fact]
        public void SiteDateIsNow()
        {
            string date = (string)Call("GetSiteDate", new { });
            // Only the digits of the reply are kept and read as Unix milliseconds, then compared
            // with UTC now within 60 seconds.
            long ms = long.Parse(new string(date.Where(char.IsDigit).ToArray()));
            Assert.True(Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) < 60000, date);
        }
    }
}
