/*
 * Drives each MainForm job against a Board whose Serve loop runs on a background thread over a
 * pseudo-terminal. Each test then checks the board's EEPROM or flash arrays, or the bytes that
 * SaveSettingToFile writes. Saved settings are compared byte for byte, so any change to the file
 * layout or the setters shows up here. A helper builds firmware files in memory with a 33-byte
 * header: a 25-byte signature, 4 ID and version bytes, and two 16-bit sizes. RuleTests imports the
 * helpers statically.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using PABoard;
using Xunit;

namespace PAControlBoard.Tests
{
    /// <summary>
    /// One test a job of the main window, driving Settings as MainForm does: over a port opened
    /// by MainForm.OpenPort on the pseudo-terminal of the board stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Serve never returns, so it runs on a background thread that does not keep the test
        /// process alive after the tests finish.
        /// </summary>
        internal static Board StartBoard(byte[] image)
        {
            Board board = new Board(image);
            board.Open();
            Thread serve = new Thread(board.Serve);
            serve.IsBackground = true;
            serve.Start();
            return board;
        }

        internal static Settings Connect(Board board)
        {
            Settings settings = new Settings();
            // Same call Connect_Click makes, so the port gets the same baud rate and 2000 ms
            // timeouts.
            settings.Port = MainForm.OpenPort(board.SlavePath);
            return settings;
        }

        /// <summary>The settings file that Save writes: the bytes the board and Open see.</summary>
        internal static byte[] Saved(Settings settings)
        {
            // The file round trip gives exactly the bytes Save writes; the temporary file is
            // deleted afterwards.
            string path = Path.GetTempFileName();
            settings.SaveSettingToFile(path);
            byte[] data = File.ReadAllBytes(path);
            File.Delete(path);
            return data;
        }

        /// <summary>
        /// Returns the temporary file's path and leaves the file in place, because the loading call
        /// reads it after this returns.
        /// </summary>
        internal static string Write(byte[] data)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// A firmware file: signature, device ID, H/W revision, software version, the two sizes,
        /// the firmware image (0, 1, 2, ...) and the EEPROM image of the default settings under the
        /// same header.
        /// </summary>
        internal static byte[] Firmware(byte device, byte revision, byte sw_maj, byte sw_min, int size)
        {
            // The embedded EEPROM image takes the same revision and version as the header, in
            // bytes 1 to 3, as a file saved by the program stores them.
            byte[] eeprom = Saved(new Settings());
            eeprom[1] = revision;
            eeprom[2] = sw_maj;
            eeprom[3] = sw_min;
            MemoryStream file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("PA Control Board Firmware"), 0, 25);
            file.Write(new byte[] { device, revision, sw_maj, sw_min }, 0, 4);
            // The sizes are 16-bit values, so this helper handles firmware up to 32767 bytes; the
            // largest size used, 30721, fits.
            file.Write(BitConverter.GetBytes((short)size), 0, 2);
            file.Write(BitConverter.GetBytes((short)eeprom.Length), 0, 2);
            // Byte i holds i mod 256; for example, with size 300, byte 256 holds 0 again.
            for (int i = 0; i < size; i++)
                file.WriteByte((byte)i);
            file.Write(eeprom, 0, eeprom.Length);
            return file.ToArray();
        }

        [Fact]
        public void ConnectFindsTheBoardOnlyWhereItAnswers()
        {
            // An empty image leaves the board's EEPROM fully erased, which is enough for the
            // device ID check.
            Settings settings = Connect(StartBoard(new byte[0]));
            Assert.True(settings.CheckDeviceID());
            settings.Port.Close();

            // A line where another device talks: nobody serves this one, the text is its answer.
            Board other = new Board(new byte[0]);
            other.Open();
            settings = Connect(other);
            // The text is written before CheckDeviceID sends anything, so it is already waiting in
            // the line when the answer is read.
            other.Send("OK\r\n");
            Assert.False(settings.CheckDeviceID());
            settings.Port.Close();
        }

        [Fact]
        public void ReadGivesTheBoardsSettings()
        {
            Settings saved = new Settings();
            saved.ZLine = 75;
            saved.TemperatureWarning1 = 50;
            saved.UserStrValue = "Read";
            byte[] image = Saved(saved);

            Settings settings = Connect(StartBoard(image));
            Assert.True(settings.ReadEEPROM());
            // Every value saved through the setters is already in range, so reading it back needs
            // no correction.
            Assert.False(settings.CorrectValues());
            Assert.Equal(image, Saved(settings));
            settings.Port.Close();
        }

        [Fact]
        public void WriteChangesTheBoard()
        {
            Board board = StartBoard(Saved(new Settings()));
            Settings settings = Connect(board);
            settings.ZLine = 75;
            settings.FanPWM1 = 100;
            Assert.True(settings.WriteEEPROM());
            settings.Port.Close();

            Settings again = Connect(board);
            Assert.True(again.ReadEEPROM());
            // The second connection reads from the same Board object, so the comparison shows what
            // the first Settings wrote into its EEPROM.
            Assert.Equal(Saved(settings), Saved(again));
            Assert.Equal(75, again.ZLine);
            again.Port.Close();
        }

        [Fact]
        public void DefaultsUndoEveryChange()
        {
            Settings settings = new Settings();
            byte[] defaults = Saved(settings);
            settings.ZLine = 75;
            settings.FanTemp1 = 100;
            settings.TemperatureWarning1 = 100;
            settings.SwrWarning1 = 5;
            settings.SeqDelay = 400;
            settings.UserStrValue = "Changed";
            settings.PAEnable = 0;
            // Among the changed values are the user string and PAEnable, so the byte comparison
            // covers text and flag cells as well as numbers.
            settings.InitEEPROMDefaults();
            Assert.Equal(defaults, Saved(settings));
        }

        [Fact]
        public void OpenGivesTheSavedSettingsAndRefusesOtherFiles()
        {
            Settings settings = new Settings();
            settings.ZLine = 75;
            settings.Hysteresis = 3;
            string path = Path.GetTempFileName();
            settings.SaveSettingToFile(path);

            // The file's header says another board and version; the loading Settings keeps its own.
            byte[] file = File.ReadAllBytes(path);
            // Header bytes 1 to 3 are changed in the file only; the comparison and BoardID 255
            // show the loading Settings did not take them.
            file[1] = 3;
            file[2] = 1;
            file[3] = 2;
            File.WriteAllBytes(path, file);
            Settings loaded = new Settings();
            loaded.LoadSettingFromFile(path);
            Assert.Equal(Saved(settings), Saved(loaded));
            Assert.Equal(255, loaded.BoardID);

            // Three files are each refused with the same message: 4 bytes starting with 10, 101
            // zero bytes, and 5 bytes starting with 11. RuleTests loads a 5-byte file starting
            // with 10 without error.
            byte[] other = new byte[5];
            other[0] = 11;
            foreach (byte[] data in new byte[][] { new byte[4] { 10, 0, 0, 0 }, new byte[101], other })
            {
                File.WriteAllBytes(path, data);
                ArgumentException error = Assert.Throws<ArgumentException>(() => loaded.LoadSettingFromFile(path));
                Assert.Equal("Unknown file type", error.Message);
            }
            File.Delete(path);
        }

        [Fact]
        public void FirmwareIsWrittenAndVerified()
        {
            byte[] image = Saved(new Settings());
            // H/W revision 3 in the board's EEPROM; ReadEEPROM loads it, so InitFirmware with the
            // revision check on accepts firmware for revision 3.
            image[1] = 3;
            Board board = StartBoard(image);
            Settings settings = Connect(board);
            Assert.True(settings.ReadEEPROM());

            settings.LoadFirmwareFromFile(Write(Firmware(10, 3, 1, 2, 300)));
            settings.InitFirmware(false, true);
            Assert.True(settings.WriteFirmware());
            Assert.True(settings.VerifyFirmware());
            // Bytes 0 to 299 carry the pattern; byte 300 is still 255 from the erase.
            for (int i = 0; i < 300; i++)
                Assert.Equal((byte)i, board.Flash[i]);
            Assert.Equal(255, board.Flash[300]);

            // InitFirmware was called with overwrite false, and the job then sends only the
            // version: major 1 and minor 2 land in EEPROM bytes 2 and 3.
            Assert.True(settings.WriteEEPROMSWVer());
            Assert.Equal(1, board.EEPROM[2]);
            Assert.Equal(2, board.EEPROM[3]);

            // A change made directly in the board's flash makes the next VerifyFirmware report a
            // mismatch.
            board.Flash[200] = 0;
            Assert.False(settings.VerifyFirmware());
            settings.Port.Close();
        }
    }
}
