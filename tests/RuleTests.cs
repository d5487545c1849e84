/*
 * Checks, mostly without a board, the rules that the window's jobs depend on. It covers which
 * firmware files InitFirmware refuses and how it merges their settings image. It also covers how
 * the setters clamp or push neighbouring values, and what CorrectValues repairs in loaded files.
 * Files are built with the JobTests helpers and loaded through temporary files, so they pass
 * through the same load calls as the Open and Firmware buttons. Expected values are worked numbers
 * that a change to any limit or step will break.
 */
using System;
using Xunit;
using static PAControlBoard.Tests.JobTests;

namespace PAControlBoard.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on: firmware files, setters, CorrectValues.
    /// </summary>
    public class RuleTests
    {
        private static Settings Loaded(byte[] file)
        {
            Settings settings = new Settings();
            settings.LoadSettingFromFile(Write(file));
            return settings;
        }

        /// <summary>
        /// Loads the firmware file, then expects InitFirmware with overwrite off to throw
        /// ArgumentException, and returns its message so each refusal can be compared as text.
        /// </summary>
        private static string Refusal(Settings settings, byte[] firmware, bool check_hw_ver)
        {
            settings.LoadFirmwareFromFile(Write(firmware));
            return Assert.Throws<ArgumentException>(() => settings.InitFirmware(false, check_hw_ver)).Message;
        }

        [Fact]
        public void InitFirmwareRefusesFilesForOtherBoards()
        {
            Settings settings = new Settings();
            settings.LoadFirmwareFromFile(Write(Firmware(10, 3, 1, 2, 10)));
            // With the H/W check off, BoardID is taken from the file's revision, 3 here.
            settings.InitFirmware(false, false);
            Assert.Equal(3, settings.BoardID);

            byte[] unsigned = Firmware(10, 3, 1, 2, 10);
            // Only the first signature byte is changed, which is enough to have the file refused
            // as an unknown type.
            unsigned[0] = (byte)'X';
            Assert.Equal("Unknown file type", Refusal(settings, unsigned, true));
            // After a refusal, FirmwareReady is false even though an earlier InitFirmware on this
            // Settings succeeded.
            Assert.False(settings.FirmwareReady);
            Assert.Equal("File does not provide firmware for the PA Control Board",
                Refusal(settings, Firmware(11, 3, 1, 2, 10), true));
            Assert.Equal("Selected firmware is not compatible with H/W revision of PA Control Board",
                Refusal(settings, Firmware(10, 2, 1, 2, 10), true));
            // The size limits hold even with the H/W check off. Revision 2 accepts 14336 bytes and
            // refuses 14337, and revision 3 refuses 30721, one byte more than the Board's flash.
            Assert.Equal("Firmware size is not compatible with H/W revision of PA Control Board",
                Refusal(settings, Firmware(10, 2, 1, 2, 14337), false));
            Assert.Equal("Firmware size is not compatible with H/W revision of PA Control Board",
                Refusal(settings, Firmware(10, 3, 1, 2, 30721), true));

            settings.LoadFirmwareFromFile(Write(Firmware(10, 2, 1, 2, 14336)));
            settings.InitFirmware(false, false);
            Assert.True(settings.FirmwareReady);
        }

        [Fact]
        public void FirmwareSettingsFillOnlyErasedCellsUnlessOverwritten()
        {
            byte[] firmware = Firmware(10, 3, 1, 2, 10);
            // The 33-byte header plus 10 firmware bytes puts this at offset 73 of the settings
            // image; the test expects it to become FanPWMFrequency.
            firmware[33 + 10 + 73] = 7;
            Settings settings = new Settings();
            settings.ZLine = 75;
            settings.LoadFirmwareFromFile(Write(firmware));

            // Without overwrite, ZLine keeps the 75 set before, while FanPWMFrequency and SWmaj
            // come from the file.
            settings.InitFirmware(false, false);
            Assert.Equal(75, settings.ZLine);
            Assert.Equal(7, settings.FanPWMFrequency);
            Assert.Equal(1, settings.SWmaj);

            // With overwrite, the file's image replaces the edited ZLine with the default 50.
            settings.InitFirmware(true, false);
            Assert.Equal(50, settings.ZLine);
        }

        [Fact]
        public void SettersStoreWhatTheBoardTakes()
        {
            Settings settings = new Settings();
            // The setter stores 10 as 50 and 60 as 75, not the value given.
            settings.ZLine = 10;
            Assert.Equal(50, settings.ZLine);
            settings.ZLine = 60;
            Assert.Equal(75, settings.ZLine);

            // The cell at offset 22 holds 190 for an entered 65, and the getter turns it back into
            // 65.
            settings.FanPWM1 = 65;
            Assert.Equal(190, Saved(settings)[22]);
            Assert.Equal(65, settings.FanPWM1);

            // A SeqDelay of 2000 gives SeqPARelayDelay 1000 and Seq2 1000, and moves Seq0 from 100
            // to 0; a delay of 0 is raised to 20.
            settings.Seq0 = 100;
            settings.SeqDelay = 2000;
            Assert.Equal(1000, settings.SeqPARelayDelay);
            Assert.Equal(1000, settings.Seq2);
            Assert.Equal(0, settings.Seq0);
            settings.SeqDelay = 0;
            Assert.Equal(20, settings.SeqDelay);

            // 15 is stored as 10.
            settings.Hysteresis = 15;
            Assert.Equal(10, settings.Hysteresis);
        }

        [Fact]
        public void FanTemperaturesKeepRising()
        {
            Settings settings = new Settings();
            // Raising FanTemp3 to 100 pushes each later step one degree higher (101 to 104).
            // Lowering FanTemp6 to 20 pulls each earlier step one degree lower (19 down to 15).
            // Setting FanTemp1 to 115 leaves it at 15.
            settings.FanTemp3 = 100;
            Assert.Equal(new decimal[] { 40, 45, 100, 101, 102, 103, 104 }, FanTemps(settings));
            settings.FanTemp6 = 20;
            Assert.Equal(new decimal[] { 15, 16, 17, 18, 19, 20, 104 }, FanTemps(settings));
            settings.FanTemp1 = 115;
            Assert.Equal(15, settings.FanTemp1);

            byte[] file = Saved(new Settings());
            // Two file bytes are set to 115 and 114; CorrectValues turns the fan table into a
            // rising run from 114 to 120.
            file[14] = 115;
            file[15] = 114;
            settings = Loaded(file);
            Assert.True(settings.CorrectValues());
            Assert.Equal(new decimal[] { 114, 115, 116, 117, 118, 119, 120 }, FanTemps(settings));
        }

        private static decimal[] FanTemps(Settings s)
        {
            return new decimal[] { s.FanTemp1, s.FanTemp2, s.FanTemp3, s.FanTemp4, s.FanTemp5, s.FanTemp6, s.FanTemp7 };
        }

        [Fact]
        public void WarningsKeepTheirOrder()
        {
            Settings settings = new Settings();
            // A TemperatureWarning1 of 90 lifts Warning2 to 91, and a Warning2 of 20 lowers
            // Warning1 to 19. The SWR pair may be equal: 3 lifts Warning2 to 3, and 1.5 lowers
            // Warning1 to 1.5.
            settings.TemperatureWarning1 = 90;
            Assert.Equal(91, settings.TemperatureWarning2);
            settings.TemperatureWarning2 = 20;
            Assert.Equal(19, settings.TemperatureWarning1);

            settings.SwrWarning1 = 3;
            Assert.Equal(3, settings.SwrWarning2);
            settings.SwrWarning2 = 1.5m;
            Assert.Equal(1.5m, settings.SwrWarning1);
        }

        [Fact]
        public void CorrectValuesGivesErasedCellsTheirDefaults()
        {
            // A 5-byte file leaves every later cell as loaded erased; CorrectValues gives each its
            // default, and a second call finds nothing to change.
            Settings settings = Loaded(new byte[] { 10, 0, 0, 0, 75 });
            Assert.True(settings.CorrectValues());
            Assert.Equal(50, settings.ZLine);
            Assert.Equal(80, settings.TemperatureProtection);
            Assert.Equal(60, settings.TemperatureWarning1);
            Assert.Equal(70, settings.TemperatureWarning2);
            Assert.Equal(2.5m, settings.SwrProtection);
            Assert.Equal(1.8m, settings.SwrWarning1);
            Assert.Equal(2m, settings.SwrWarning2);
            Assert.Equal(30, settings.FanStartTemperature);
            Assert.Equal(120, settings.FanTemp7);
            Assert.Equal(new string(' ', 16), settings.UserStrValue);
            Assert.Equal(settings.Seq1, settings.SeqPARelayDelay);
            Assert.False(settings.CorrectValues());
        }

        [Fact]
        public void CorrectValuesRestoresTheOrderings()
        {
            Settings settings = new Settings();
            // Protection is lowered below both warnings. CorrectValues gives temperatures 49 and
            // 48, one degree steps below 50. Both SWR warnings become 1.4, one 0.1 step below 1.5.
            settings.TemperatureProtection = 50;
            settings.SwrProtection = 1.5m;
            Assert.True(settings.CorrectValues());
            Assert.Equal(49, settings.TemperatureWarning2);
            Assert.Equal(48, settings.TemperatureWarning1);
            Assert.Equal(1.4m, settings.SwrWarning2);
            Assert.Equal(1.4m, settings.SwrWarning1);
        }

        [Fact]
        public void CorrectValuesReplacesSensorType3OnSoftware10()
        {
            // Sensor type 3 becomes 2 only with software 1.0 (minor 0); with 1.1 it is kept and no
            // change is reported.
            foreach (byte sw_min in new byte[] { 0, 1 })
            {
                Settings settings = new Settings();
                settings.LoadFirmwareFromFile(Write(Firmware(10, 3, 1, sw_min, 10)));
                settings.InitFirmware(false, false);
                settings.CurrentSensorType = 3;
                Assert.Equal(sw_min == 0, settings.CorrectValues());
                Assert.Equal(sw_min == 0 ? 2 : 3, settings.CurrentSensorType);
            }
        }

        [Fact]
        public void CorrectValuesKeepsTheTXShiftBelowTheFanSteps()
        {
            Settings settings = new Settings();
            // CorrectValues reports no change, yet the shift reads 1 after being set to 5. After
            // FanSteps is set to 0, it reads 0.
            settings.FanTXShift = 5;
            Assert.False(settings.CorrectValues());
            Assert.Equal(1, settings.FanTXShift);
            settings.FanSteps = 0;
            settings.CorrectValues();
            Assert.Equal(0, settings.FanTXShift);
        }

        [Fact]
        public void CorrectValuesRaisesSwrProtectionToItsMinimum()
        {
            byte[] file = Saved(new Settings());
            // A raw SWR cell of 5 and an all-zero file both come out as 1.1. The second call
            // returns false, so the corrected value is stable.
            file[42] = 5;
            Settings settings = Loaded(file);
            Assert.True(settings.CorrectValues());
            Assert.Equal(1.1m, settings.SwrProtection);
            Assert.False(settings.CorrectValues());

            byte[] zeros = new byte[100];
            zeros[0] = 10;
            settings = Loaded(zeros);
            settings.CorrectValues();
            Assert.Equal(1.1m, settings.SwrProtection);
        }

        [Fact]
        public void UserStringKeepsToItsField()
        {
            Settings settings = new Settings();
            byte[] defaults = Saved(settings);
            // Short text is padded with spaces to 16 characters, and byte 69, just past the field,
            // stays 0.
            settings.UserStrValue = "Hello";
            byte[] file = Saved(settings);
            Assert.Equal("Hello           ", settings.UserStrValue);
            Assert.Equal(0, file[69]);

            settings.UserStrValue = "This message is much too long";
            file = Saved(settings);
            // Copying bytes 53 to 68 from the long-text file makes the two files equal, so
            // truncation to 16 characters changes nothing outside that field.
            Array.Copy(file, 53, defaults, 53, 16);
            Assert.Equal(defaults, file);
            Assert.Equal("This message is ", settings.UserStrValue);
        }

        [Fact]
        public void FanStartTemperatureStopsAtItsMaximum()
        {
            Settings settings = new Settings();
            // 110 is not stored and 30 stays; 100 is stored, and CorrectValues leaves it as it is.
            settings.FanStartTemperature = 110;
            Assert.Equal(30, settings.FanStartTemperature);
            settings.FanStartTemperature = 100;
            Assert.False(settings.CorrectValues());
            Assert.Equal(100, settings.FanStartTemperature);
        }
    }
}
