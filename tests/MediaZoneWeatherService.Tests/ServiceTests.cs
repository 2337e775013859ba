/*
 * Tests Service1 against a local weather feed, with its registry settings and event log kept in a
 * temporary folder. Each test writes the settings it needs, starts the service through its
 * protected OnStart and then checks either the newest Application log entry or the Substitute.val
 * file in its own output folder. The registry key and the log outlive a single test, so each Start
 * clears the key first and assertions read only the last entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MediaZoneWeatherService.Tests
{
    // Mono's registry and event log are kept in a temporary folder of this class's own; the feed is
    // the stand-in on loopback, reached through a proxy as in the README's start command.
    public class ServiceTests
    {
        const string Key = @"System\CurrentControlSet\Services\MediaZoneWeather";
        /// <summary>
        /// A fresh root for each run, so registry values and log entries from earlier runs are
        /// never seen.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "mzws-tests-" + Guid.NewGuid().ToString("N"));

        static ServiceTests()
        {
            // Set in the static constructor, before any registry or event log access in this
            // class, so both land under Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Directory.CreateDirectory(Path.Combine(Root, "eventlog", "Application"));
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            TcpListener feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            new Thread(() => WeatherFeed.Program.Serve(feed)) { IsBackground = true }.Start();
            // Web requests that use the default proxy reach the feed with the full address in the
            // request line, whatever host they name.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)feed.LocalEndpoint).Port);
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder under Root.
        /// </summary>
        readonly string outputFolder = Path.Combine(Root, Guid.NewGuid().ToString("N"));

        static Service1 Start(string outputFolder, string zipCode)
        {
            // With false this does nothing when the key is absent. Clearing it keeps an earlier
            // test's settings out of this one.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            // A null outputFolder leaves no key at all. A null zipCode leaves a key holding
            // OutputFolder only.
            if (outputFolder != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                {
                    key.SetValue("OutputFolder", outputFolder);
                    if (zipCode != null) key.SetValue("ZipCode", zipCode);
                }
            }
            Service1 service = new Service1();
            // As the service host starts it.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            return service;
        }

        static EventLogEntry[] Entries()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
        }

        static void AssertLastEntry(EventLogEntryType type, string text)
        {
            // Only the newest entry is checked, so the call under test must be the last one to
            // log.
            EventLogEntry entry = Entries().Last();
            Assert.Equal("MediaZoneWeatherService", entry.Source);
            Assert.Equal(type, entry.EntryType);
            Assert.Contains(text, entry.Message);
        }

        [Fact]
        public void StartWithoutASettingLogsAnErrorNamingIt()
        {
            Start(null, null);
            AssertLastEntry(EventLogEntryType.Error, "The OutputFolder registry key is missing");

            Start(outputFolder, null);
            AssertLastEntry(EventLogEntryType.Error, "The ZipCode registry key is missing");
        }

        [Fact]
        public void LogWritesEntriesOfTheirTypeOnceTheLogIsOpen()
        {
            int before = Entries().Length;
            Service1 service = new Service1();
            service.LogError("before start");
            // Before OnStart no log is open, so LogError must add no entry.
            Assert.Equal(before, Entries().Length);

            service = Start(outputFolder, "10001");
            service.LogInformation("information entry");
            AssertLastEntry(EventLogEntryType.Information, "information entry");
            service.LogError("error entry");
            AssertLastEntry(EventLogEntryType.Error, "error entry");
        }

        [Fact]
        public void FetchWritesSubstituteValFromTheFeedForTheZipCode()
        {
            Start(outputFolder, "10001").ReadFromWeatherFeedAndWriteINI();

            string file = File.ReadAllText(Path.Combine(outputFolder, "Substitute.val"));
            // The section header ends in a bare \n, while every value line ends in \r\n.
            Assert.StartsWith("[SUBSTITUTIONS]\nVisibility Kilometers=16\r\nVisibility Miles=9\r\nBarometer Metric=101.3\r\nBarometer US=29.91\r\n", file);
            Assert.Contains("\r\nWind Speed Knots=8.7\r\nWind Direction Degrees=250\r\nWind Direction Compass=WSW\r\nHumidity=50\r\nHumidity Metric=11.3\r\n", file);
            Assert.Contains("\r\nMax Temp Metric=21\r\n", file);
            Assert.Contains("\r\nWeather Description=Partly cloudy\r\nWind Gusts MPH=20\r\nWind Gusts KMPH=32\r\nWind Gusts Knots=17.4\r\n", file);
            // The second day has no hourly element, the last three no day at all.
            Assert.Contains("\r\nTomorrow Humidity=0\r\nTomorrow Humidity Metric=0\r\n", file);
            Assert.Contains("\r\nTomorrow Max Temp Metric=19\r\nTomorrow Max Temp US=66\r\n", file);
            Assert.Contains("\r\nFour Days After Today Max Temp Metric=0\r\n", file);
            // Knots keep one decimal even for a missing day, so zero appears as 0.0 beside plain 0
            // elsewhere.
            Assert.Contains("\r\nFour Days After Today Wind Gusts Knots=0.0\r\n", file);
            Assert.EndsWith("\r\nFour Days After Today Chance of Thunder=0\r\nLocation=Springfield", file);
        }

        [Fact]
        public void FetchOfADocumentLackingAnElementLogsAnErrorAndKeepsTheOldFile()
        {
            Directory.CreateDirectory(outputFolder);
            File.WriteAllText(Path.Combine(outputFolder, "Substitute.val"), "old");

            // For a location weather.xml lacks, the feed answers with a data element holding only
            // an error message.
            Start(outputFolder, "99999").ReadFromWeatherFeedAndWriteINI();

            AssertLastEntry(EventLogEntryType.Error, "An error occurred reading from the weather feed or writing the file");
            // A failed fetch must leave the earlier file untouched.
            Assert.Equal("old", File.ReadAllText(Path.Combine(outputFolder, "Substitute.val")));
        }
    }
}
