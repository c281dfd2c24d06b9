/*
 * Checks single core rules in isolation: decoding OBD replies, turning Intel HEX firmware into a
 * DFU application image, the failure cause when no straight-line acceleration is found, ordinal
 * day suffixes in trip dates, and whether settings persist in their file. Only the settings test
 * changes shared state, and its finally block puts HOME and the old values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.OBD;
using LorroLio.OBD.DataTypes;
using NordicDFU;
using Plugin.Settings;
using Xunit;

namespace LorroLio.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void ObdReplyForEngineSpeedDecodesToRpm()
        {
            Assert.Equal(0x0C, ObdDecoder.ResolvePid<EngineRPM>());
            // A reply with bytes 1A F8 for PID 0x0C gives (0x1A × 256 + 0xF8) / 4 = 6904 / 4 =
            // 1726 rpm. A reply carrying no data yields null rather than an exception.
            var data = Assert.IsType<EngineRPM>(ObdDecoder.DecodeObdMessage("41 0C 1A F8"));
            Assert.Equal(1726, data.Rpm.Value);
            Assert.Null(ObdDecoder.DecodeObdMessage("NO DATA"));
        }

        [Fact]
        public void IntelHexBecomesApplicationImageWithGapsErased()
        {
            // The expected image gives the HEX's base address as 0x10000 and fills the four-byte
            // hole between the two data runs with 0xFF. A record whose checksum byte is off by one
            // must make the constructor throw.
            var hex = ":020000040001F9\r\n:04000000DEADBEEFC4\r\n:020008000102F3\r\n:00000001FF\r\n";
            var image = new DfuFirmwareImage(Encoding.ASCII.GetBytes(hex));
            Assert.Equal(DfuFirmwareImageType.Application, image.Type);
            Assert.Equal(0x10000u, image.Address);
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x02 }, image.Data);
            Assert.ThrowsAny<Exception>(() => new DfuFirmwareImage(Encoding.ASCII.GetBytes(":04000000DEADBEEFC5\r\n")));
        }

        [Fact]
        public async Task DirectionNeedsStraightDrivingSamples()
        {
            await TheApp.StartAsync();
            // Flat in the car: gravity on the phone's z, and no sample of straight-line acceleration.
            var gravity = Enumerable.Range(0, 20).Select(i => new SensorData { Timestamp = i, AccelZ = 1 }).ToList();
            var finder = new DirectionFromAcceleration();
            // Twenty gravity-only samples and an empty second list make FindDirection report
            // failure, and m_failureCause records why.
            Assert.Equal(DirectionFromAcceleration.Result.DIRECTION_FROM_ACCEL_FAILURE, finder.FindDirection(gravity, new List<SensorData>()));
            Assert.Equal(DirectionFromAcceleration.InternalResult.DIRECTION_FROM_ACCEL_STRAIGHT_ACCEL_NOT_FOUND, finder.m_failureCause);
        }

        [Fact]
        public void TripDatesCarryTheOrdinalSuffixOfTheDay()
        {
            string Pretty(int day) => new TripOverview { StartTime = new DateTime(2026, 3, day, 12, 0, 0, DateTimeKind.Local) }.PrettyStartDate;
            Assert.StartsWith("1st ", Pretty(1));
            Assert.StartsWith("2nd ", Pretty(2));
            Assert.StartsWith("3rd ", Pretty(3));
            Assert.StartsWith("4th ", Pretty(4));
            // Days 11, 12 and 13 take "th", unlike 1, 2, 3 and 22, so the suffix depends on more
            // than the last digit.
            Assert.StartsWith("11th ", Pretty(11));
            Assert.StartsWith("12th ", Pretty(12));
            Assert.StartsWith("13th ", Pretty(13));
            Assert.StartsWith("22nd ", Pretty(22));
            Assert.EndsWith(" 2026", Pretty(31));
        }

        [Fact]
        public void SettingsSurviveARestartOfTheStore()
        {
            var name = Settings.DeviceName;
            var imperial = Settings.UseImperialSpeedUnit;
            var orientation = Settings.LastOrientationDate;
            var when = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
            Settings.DeviceName = "Test phone";
            Settings.UseImperialSpeedUnit = !imperial;
            Settings.LastOrientationDate = when;

            // The store is bound to the data folder's path: HOME through a link to the same folder makes
            // a new store that reads the file anew, while the running app keeps the same settings.
            var store = CrossSettings.Current;
            var link = AssemblySetup.Home + "-link";
            // The link is made once and left in place for later runs.
            if (!Directory.Exists(link))
                Directory.CreateSymbolicLink(link, AssemblySetup.Home);
            Environment.SetEnvironmentVariable("HOME", link);
            try
            {
                // A different store object shows that the reads below come from the file, not from
                // the old store's memory.
                Assert.NotSame(store, CrossSettings.Current);
                Assert.Equal("Test phone", Settings.DeviceName);
                Assert.Equal(!imperial, Settings.UseImperialSpeedUnit);
                // The date is compared in UTC because it was written in UTC.
                Assert.Equal(when, Settings.LastOrientationDate.ToUniversalTime());
            }
            finally
            {
                // HOME is restored before the old values are written back, so they land in the
                // original store.
                Environment.SetEnvironmentVariable("HOME", AssemblySetup.Home);
                Settings.DeviceName = name;
                Settings.UseImperialSpeedUnit = imperial;
                Settings.LastOrientationDate = orientation;
            }
        }
    }
}
