/*
 * Keeps an in-memory image of the PA control board's settings EEPROM and a firmware image, and
 * moves both over a serial port using short command sequences that the board answers with a
 * carriage return. Properties map each setting to a fixed byte offset in the image, converting
 * units and clamping or ignoring out-of-range values; several setters also move neighbouring
 * settings so that ordered thresholds stay consistent. The image can be filled with defaults, read
 * from or written to the board, saved to or loaded from a file, or taken from the EEPROM section
 * of a firmware file, and CorrectValues repairs erased or out-of-range bytes afterwards. Firmware
 * files are read raw, validated by InitFirmware, split by DecomposeFirmware, then sent by
 * WriteFirmware and checked by VerifyFirmware. The caller supplies and opens Port and can poll the
 * public percent field for transfer progress.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Media;
using System.IO.Ports;
using System.Security.Cryptography;

namespace PAControlBoard
{
    /// <summary>
    /// Every property reads or writes _eeprom directly, so the byte image is the only copy of the
    /// settings. Nothing reaches the board until WriteEEPROM or WriteEEPROMSWVer is called.
    /// </summary>
    class Settings
    {
#region const
        /// <summary>
        /// The image buffer is larger than the 100 bytes that are transferred. Bytes past the used
        /// offsets stay 255 after ClearEEPROMBuf, which SaveSettingToFile depends on when it trims
        /// the file.
        /// </summary>
        private const int eeprom_buf_size   = 1024;

        /// <summary>
        /// Number of identity bytes at offsets 0 to 3: device ID, board ID, software major and
        /// minor. Loading a settings file keeps these from the current image, and DecomposeFirmware
        /// always takes them from the firmware file.
        /// </summary>
        private const int HEADER_SIZE       = 4;
        /// <summary>
        /// Byte count sent by WriteEEPROM and read by ReadEEPROM. It is also the largest settings
        /// file that LoadSettingFromFile accepts.
        /// </summary>
        private const int eeprom_bytes      = 100;
        /// <summary>
        /// Passed to Thread.Sleep, so it is in milliseconds. It gives the board time to send all
        /// 100 bytes before BytesToRead is checked.
        /// </summary>
        private const int eeprom_read_timeout = 500;
        /// <summary>
        /// Millisecond wait after an EEPROM write or a chip erase, before the acknowledgement byte
        /// is read.
        /// </summary>
        private const int eeprom_write_timeout = 1000;
        /// <summary>
        /// Scale between a stored byte and the value the delay and sequencer properties expose. A
        /// stored 25 reads as 25 × 20 = 500.
        /// </summary>
        public const int delay_base_time = 20;

        /// <summary>
        /// Value expected in byte 0 of the image, of settings files and of the firmware header. It
        /// is also written back into byte 0 before a settings file is saved.
        /// </summary>
        private const byte pa_control_board_device_id = 10;
        /// <summary>
        /// Millisecond pause after the address and board-check commands, before their reply is
        /// read.
        /// </summary>
        private const int response_timeout = 50;
        private const string check_board_cmd            = "Z";
        /// <summary>
        /// CheckDeviceID compares the whole reply text to this string exactly.
        /// </summary>
        private const string pa_control_board_response  = "PA Control Board BOOT";
        private const char eeprom_read_cmd               = 'e';
        private const char eeprom_write_cmd = 'E';
        
        /// <summary>
        /// Same size as the largest revision-3 firmware, so an image that passes the size check in
        /// InitFirmware fits in _firmware.
        /// </summary>
        private const int firmware_buf_size = 30720;

        /// <summary>
        /// Largest firmware_size InitFirmware accepts for board revision 2. The next constant is
        /// the limit for revision 3, and no other revision is size-checked.
        /// </summary>
        private const int FIRMWARE_MAX_SIZE_REV2 = 14336;
        private const int FIRMWARE_MAX_SIZE_REV3 = 30720;
        private const char firmware_write_cmd = 'F';
        private const char chip_erase_cmd = 'C';
        /// <summary>
        /// Initial size of the raw file buffer only. LoadFirmwareFromFile replaces the array with
        /// one of the file's own length.
        /// </summary>
        private const int firmware_file_max = 65535;
        private const char firmware_verify_cmd = 'v';
        /// <summary>
        /// Sent once after the last verify block. The board answers with one character, and '0'
        /// means a mismatch.
        /// </summary>
        private const char verify_check_cmd = 'V';

        private const string COMM_ERROR_EXCEPTION_MESSAGE = "Communication error";

        private const int DEVICE_ID_ADDR = 0;
        private const int BOARD_ID_ADDR = 1;
        private const int SW_MAJ_ADDR = 2;
        private const int SW_MIN_ADDR = 3;
        private const int Z_LINE_ADDR = 4;
        private const int KOEFF_ADDR = 6;
        private const int PWR_FLAG_ADDR = 8;
        private const int DELAY_VALUE_ADDR = 9;
        private const int SCALE_PEAK_DELAY_ADDR = 10;
        private const int TEMPERATURE_FAN_START_ADDR = 11;
        private const int fan_steps_addr = 12;
        /// <summary>
        /// Fan thresholds sit at 13–20. Slot 0 is only written by InitEEPROMDefaults, which sets it
        /// to 0, while slots 1–7 go through the chained FanTemp setters.
        /// </summary>
        private const int fan_temp0_addr = 13;
        private const int fan_temp1_addr = 14;
        private const int fan_temp2_addr = 15;
        private const int fan_temp3_addr = 16;
        private const int fan_temp4_addr = 17;
        private const int fan_temp5_addr = 18;
        private const int fan_temp6_addr = 19;
        private const int fan_temp7_addr = 20;
        /// <summary>
        /// PWM duties at 21–28 are stored complemented by ComplementByte, so an erased 255 reads
        /// back as a duty of 0.
        /// </summary>
        private const int fan_pwm0_addr = 21;
        private const int fan_pwm1_addr = 22;
        private const int fan_pwm2_addr = 23;
        private const int fan_pwm3_addr = 24;
        private const int fan_pwm4_addr = 25;
        private const int fan_pwm5_addr = 26;
        private const int fan_pwm6_addr = 27;
        private const int fan_pwm7_addr = 28;
        /// <summary>
        /// Sequencer intervals are kept in delay_base_time units. CorrectValues forces intervals 0
        /// and 3 to 0 and interval 2 to equal interval 1.
        /// </summary>
        private const int seq_time_interval0_addr = 29;
        private const int seq_time_interval1_addr = 30;
        private const int seq_time_interval2_addr = 31;
        private const int seq_time_interval3_addr = 32;
        private const int current_sensor_type_addr = 33;
        private const int current_sensor_scale_i_max_addr = 34;
        private const int temperature_warning1_addr = 35;
        private const int temperature_warning2_addr = 36;
        private const int swr_warning1_addr = 37;
        private const int swr_warning2_addr = 39;
        private const int temperature_tx_protection_addr = 41;
        private const int swr_protection_addr = 42;
        private const int disp_measurement_addr = 44;
        private const int pa_enable_addr = 45;
        private const int lna_enable_addr = 46;
        private const int sound_enable_addr = 47;
        private const int pwr_calc_flag_addr = 48;
        private const int display_peak_value_flag_addr = 49;
        private const int temp_hysteresis_flag_addr = 50;
        private const int temp_hysteresis_addr = 51;
        private const int user_str_flag_addr = 52;
        /// <summary>
        /// The user string takes 16 bytes at 53–68. InitEEPROMDefaults writes a 0 at 69, just
        /// before scale_delay_addr.
        /// </summary>
        private const int user_str_value_addr = 53;
        private const int scale_delay_addr = 70;
        private const int temperature_display_flag_addr = 71;
        private const int fan_tx_shift_addr = 72;
        private const int fan_pwm_frequency_addr = 73;
        private const int seq_pa_relay_enable_addr = 74;
        private const int seq_pa_relay_time_interval_addr = 75;
        /// <summary>
        /// Last used offset, so every setting lies inside the 100 transferred bytes.
        /// </summary>
        private const int display_fan_stage_tx_addr = 76;

        /// <summary>
        /// SWR protection limits in tenths, so 11 to 64 covers ratios 1.1 to 6.4.
        /// </summary>
        private const int swr_protection_max = 64;
        private const int swr_protection_min = 11;
        private const int temperature_tx_protection_max = 120;
        private const int temperature_tx_protection_min = 10;
        private const int TEMPERATURE_TX_PROTECTION_DEFAULT = 80;
        private const int temperature_warning_max = 120;
        private const int temperature_warning_min = 10;
        private const int TEMPERATURE_WARNING1_DEFAULT = 60;
        private const int TEMPERATURE_WARNING2_DEFAULT = 70;
        /// <summary>
        /// SWR warning limits in thousandths, so 1000 to 10000 covers ratios 1.0 to 10.0.
        /// </summary>
        private const int swr_warning_max = 10000;
        private const int swr_warning_min = 1000;
        private const int fan_temp_min = 0;
        private const int fan_temp_max = 120;
        private const int ZLINE_MAX = 1000;
        private const int ZLINE_DEFAULT = 50;
        private const int KOEFF_DEFAULT = 24;
        private const int POWER_FLAG_DEFAULT = 0;
        /// <summary>
        /// Limits on the raw stored delay bytes. Only CorrectValues checks them; the delay setters
        /// do not, so 100 here is 2000 in property units.
        /// </summary>
        private const int VALUE_DELAY_MAX = 100;
        private const int VALUE_DELAY_DEFAULT = 25;
        private const int SCALE_DELAY_MAX = 100;
        private const int SCALE_DELAY_DEFAULT = 2;
        private const int PEAK_DELAY_MAX = 100;
        private const int PEAK_DELAY_DEFAULT = 50;
        /// <summary>
        /// Highest sensor code that CurrentSensorTypeString and CurrentSensorMaxI name explicitly.
        /// The CurrentSensorType setter accepts 0 to 3.
        /// </summary>
        private const int CURRENT_SENSOR_TYPE_MAX = 3;
        private const int CURRENT_SENSOR_TYPE_DEFAULT = 2;
        private const int CURRENT_SENSOR_SCALE_DEFAULT = 30;
        private const int FAN_START_TEMPERATURE_MAX = 100;
        private const int FAN_START_TEMPERATURE_DEFAULT = 30;
        private const int FAN_STEPS_MIN = 0;
        /// <summary>
        /// Upper bound for FanSteps and the reference for FanTXShift in CorrectValues, which keeps
        /// the shift below the step count.
        /// </summary>
        private const int FAN_STEPS_MAX = 8;
        private const int FAN_STEPS_DEFAULT = 4;
        private const int FAN_TEMPERATURE_MAX = 120;
        private const int FAN_TEMPERATURE_MIN = 0;
        private const int FAN_TEMPERATURE1_DEFAULT = 40;
        private const int FAN_TEMPERATURE2_DEFAULT = 45;
        private const int FAN_TEMPERATURE3_DEFAULT = 50;
        private const int FAN_TEMPERATURE4_DEFAULT = 55;
        private const int FAN_TEMPERATURE5_DEFAULT = 60;
        private const int FAN_TEMPERATURE6_DEFAULT = 65;
        private const int FAN_TEMPERATURE7_DEFAULT = 70;
        /// <summary>
        /// Plain duty values. The FanPWM setters complement them before storing.
        /// </summary>
        private const int FAN_PWM1_DEFAULT = 65;
        private const int FAN_PWM2_DEFAULT = 128;
        private const int FAN_PWM3_DEFAULT = 255;
        private const int FAN_PWM4_DEFAULT = 255;
        private const int FAN_PWM5_DEFAULT = 255;
        private const int FAN_PWM6_DEFAULT = 255;
        private const int FAN_PWM7_DEFAULT = 255;
        private const int FAN_TX_SHIFT_DEFAULT = 1;
        /// <summary>
        /// Largest stored sequencer interval, that is 50 × 20 = 1000 in property units.
        /// </summary>
        private const int SEQ_MAX = 50;
        private const int SEQ0_DEFAULT = 0;
        private const int SEQ1_DEFAULT = 2;
        private const int SEQ2_DEFAULT = 2;
        private const int SEQ3_DEFAULT = 0;
        private const int SEQ_PA_RELAY_DEFAULT = 2;
        /// <summary>
        /// Used as the smallest interval on boards with ID above 2. In CorrectValues, SEQ_MIN_DELAY
        /// - 1 (that is 0) is the most allowed for intervals 0 and 3.
        /// </summary>
        private const int SEQ_MIN_DELAY = 1;
        private const int DISP_MEASUREMENT_DEFAULT = 0;
        private const int PA_ENABLE_DEFAULT = 1;
        private const int LNA_ENABLE_DEFAULT = 1;
        private const int SOUND_ENABLE_DEFAULT = 1;
        private const int PWR_CALC_FLAG_DEFAULT = 1;
        private const int DISP_PEAK_VALUE_FLAG_DEFAULT = 1;
        private const int USER_STR_FLAG_DEFAULT = 1;
        /// <summary>
        /// Exactly 16 characters, so it fills the user string field with no padding.
        /// </summary>
        private const string USER_STR_VALUE_DEFAULT = "  User message  ";
        private const int TEMPERATURE_DISPLAY_FLAG_DEFAULT = 0;
        private const byte TEMP_HYSTERESIS_DEFAULT = 0;
        private const byte TEMP_HYSTERESIS_MAX = 10;
        private const int MAX_PROFILE_SIZE = 100;
        /// <summary>
        /// 25 bytes of header text, 4 identity bytes, a 2-byte firmware size and a 2-byte EEPROM
        /// size: 25 + 4 + 2 + 2 = 33. Firmware bytes start right after this header.
        /// </summary>
        private const int firmware_header_size = 33;
        private const byte device_id = 10;

        /// <summary>
        /// Defaults given as ratios. The SWR properties store protection × 10 and warnings × 1000,
        /// so 2.5 is stored as 25 and 1.8 as 1800.
        /// </summary>
        private const decimal SWR_PROTECTION_DEFAULT = 2.5m;
        private const decimal SWR_WARNING1_DEFAULT = 1.8m;
        private const decimal SWR_WARNING2_DEFAULT = 2m;
        #endregion

        #region variables
        /// <summary>
        /// Must be assigned and opened by the caller. ReadEEPROM, CheckDeviceID, WriteEEPROM and
        /// WriteEEPROMSWVer return false when it is null; the firmware methods use it without
        /// checking.
        /// </summary>
        public SerialPort Port = null;
        /// <summary>
        /// Settings image that all properties share. Offsets follow the address constants above.
        /// </summary>
        private byte[] _eeprom = new byte[eeprom_buf_size];
        /// <summary>
        /// Firmware bytes taken from the file by DecomposeFirmware. Unused tail bytes are 255.
        /// </summary>
        private byte[] _firmware = new byte[firmware_buf_size];
        private byte firmware_board_rev;
        private byte firmware_device_id;
        private byte firmware_sw_maj;
        private byte firmware_sw_min;
        /// <summary>
        /// Firmware byte count and EEPROM byte count from the file header, set by InitFirmware and
        /// used by DecomposeFirmware, WriteFirmware and VerifyFirmware.
        /// </summary>
        private int firmware_size;
        private int eeprom_size;
        /// <summary>
        /// Set true only after every InitFirmware check passes. DecomposeFirmware copies nothing
        /// while it is false.
        /// </summary>
        private bool firmware_ready = false;

        private byte[] firmware_buf = new byte[firmware_buf_size];
        private byte[] eeprom_buf = new byte[eeprom_buf_size];
        /// <summary>
        /// Whole raw firmware file as read by LoadFirmwareFromFile. InitFirmware parses it in
        /// place.
        /// </summary>
        private byte[] firmware_file_buf = new byte[firmware_file_max];

        /// <summary>
        /// Progress from 0 to 100 for the transfer methods. Callers can poll it while a transfer
        /// runs.
        /// </summary>
        public int percent = 0;
        #endregion

        #region Constructor
        /// <summary>
        /// The image is cleared to 255 before the defaults are set, so the cross-checking setters
        /// in InitEEPROMDefaults compare against 255 and accept each default. Board ID and the
        /// software version bytes stay 255 until the image is read or loaded.
        /// </summary>
        public Settings()
        {
            ClearEEPROMBuf();
            ClearFirmwareBuf();
            InitEEPROMDefaults();
        }
        /// <summary>
        /// Writes a default into each configured setting, some directly and some through the
        /// property setters. Setters that compare against another setting depend on the order used
        /// here. Offsets 1–3 are left untouched, and so are a few flags such as the PA relay enable
        /// and the fan PWM frequency.
        /// </summary>
        public void InitEEPROMDefaults()
        {
#region
            _eeprom[DEVICE_ID_ADDR]             = pa_control_board_device_id;
            // ZLINE_DEFAULT is 50, which the ZLine setter keeps as 50.
            ZLine                               = ZLINE_DEFAULT;
            Koeff                               = KOEFF_DEFAULT;
            PowerFlag                           = POWER_FLAG_DEFAULT;
            _eeprom[DELAY_VALUE_ADDR]         = VALUE_DELAY_DEFAULT;
            _eeprom[SCALE_PEAK_DELAY_ADDR]        = PEAK_DELAY_DEFAULT;
            _eeprom[scale_delay_addr]          = SCALE_DELAY_DEFAULT;
            FanStartTemperature                 = FAN_START_TEMPERATURE_DEFAULT;
            FanSteps                            = FAN_STEPS_DEFAULT;
            // Written directly because no property exposes fan slot 0.
            _eeprom[fan_temp0_addr]              = FAN_TEMPERATURE_MIN;
            // FanTemp1 is set first and each default is higher than the one before. Each setter
            // therefore finds the next slot either still 255 or already higher, and pushes no
            // neighbour.
            FanTemp1                            = FAN_TEMPERATURE1_DEFAULT;
            FanTemp2                            = FAN_TEMPERATURE2_DEFAULT;
            FanTemp3                            = FAN_TEMPERATURE3_DEFAULT;
            FanTemp4                            = FAN_TEMPERATURE4_DEFAULT;
            FanTemp5                            = FAN_TEMPERATURE5_DEFAULT;
            FanTemp6                            = FAN_TEMPERATURE6_DEFAULT;
            FanTemp7                            = FAN_TEMPERATURE7_DEFAULT;
            // PWM defaults are plain duties. The setters store 255 − value, so 65 is stored as
            // 190.
            FanPWM1                             = FAN_PWM1_DEFAULT;
            FanPWM2                             = FAN_PWM2_DEFAULT;
            FanPWM3                             = FAN_PWM3_DEFAULT;
            FanPWM4                             = FAN_PWM4_DEFAULT;
            FanPWM5                             = FAN_PWM5_DEFAULT;
            FanPWM6                             = FAN_PWM6_DEFAULT;
            FanPWM7                             = FAN_PWM7_DEFAULT;
            FanTXShift                          = FAN_TX_SHIFT_DEFAULT;
            // Direct writes give intervals 0 and 3 their own values. Going through SeqDelay would
            // force them to 0 and set 1, 2 and the relay interval together.
            _eeprom[seq_time_interval0_addr]    = SEQ0_DEFAULT;
            _eeprom[seq_time_interval1_addr]    = SEQ1_DEFAULT;
            _eeprom[seq_time_interval2_addr]    = SEQ2_DEFAULT;
            _eeprom[seq_time_interval3_addr]    = SEQ3_DEFAULT;
            _eeprom[seq_pa_relay_time_interval_addr]    = SEQ_PA_RELAY_DEFAULT;
            _eeprom[current_sensor_type_addr]   = CURRENT_SENSOR_TYPE_DEFAULT;
            _eeprom[current_sensor_scale_i_max_addr] = CURRENT_SENSOR_SCALE_DEFAULT;
            // Warning 1 is set before warning 2. With warning 2 still 255 (or higher), 60 is
            // accepted without moving warning 2, and then 70 is above 60 so warning 2 is stored as
            // is.
            TemperatureWarning1                 = TEMPERATURE_WARNING1_DEFAULT;
            TemperatureWarning2                 = TEMPERATURE_WARNING2_DEFAULT;
            // Same ordering for SWR: 1800 is compared with an erased 0xFFFF (65535) or a larger
            // warning 2, then 2000 is at least 1800.
            SwrWarning1                         = SWR_WARNING1_DEFAULT;
            SwrWarning2                         = SWR_WARNING2_DEFAULT;
            TemperatureProtection               = TEMPERATURE_TX_PROTECTION_DEFAULT;
            SwrProtection                       = SWR_PROTECTION_DEFAULT;
            _eeprom[disp_measurement_addr]      = DISP_MEASUREMENT_DEFAULT;
            _eeprom[pa_enable_addr]             = PA_ENABLE_DEFAULT;
            _eeprom[lna_enable_addr]            = LNA_ENABLE_DEFAULT;
            _eeprom[sound_enable_addr]          = SOUND_ENABLE_DEFAULT;
            _eeprom[pwr_calc_flag_addr]         = PWR_CALC_FLAG_DEFAULT;
            _eeprom[display_peak_value_flag_addr]= DISP_PEAK_VALUE_FLAG_DEFAULT;
            _eeprom[temp_hysteresis_addr]       = TEMP_HYSTERESIS_DEFAULT;
            _eeprom[user_str_flag_addr]         = USER_STR_FLAG_DEFAULT;
            // The default text is exactly 16 bytes, so the setter adds no padding.
            UserStrValue                        = USER_STR_VALUE_DEFAULT;
            // Zero byte right after the 16-byte text field.
            _eeprom[user_str_value_addr + 16]   = 0;
            TemperatureDisplayFlag              = TEMPERATURE_DISPLAY_FLAG_DEFAULT;
#endregion
        }
        #endregion

        #region properties
        /// <summary>
        /// True only after InitFirmware has passed all of its checks. Callers can test it before
        /// WriteFirmware.
        /// </summary>
        public bool FirmwareReady
        {
            get { return firmware_ready; }
        }

        /// <summary>
        /// Identity bytes are read-only here. They change through ReadEEPROM, LoadSettingFromFile
        /// (which keeps them) or DecomposeFirmware (which overwrites them).
        /// </summary>
        public byte DeviceID
        {
            get 
            {
                return _eeprom[DEVICE_ID_ADDR];
            }
        }

        public byte BoardID
        {
            get
            {
                return _eeprom[BOARD_ID_ADDR];
            }
        }

        public byte SWmaj
        {
            get
            {
                return _eeprom[SW_MAJ_ADDR];
            }
        }

        public byte SWmin
        {
            get
            {
                return _eeprom[SW_MIN_ADDR];
            }
        }

        /// <summary>
        /// Two-byte value at offsets 4–5 in BitConverter's byte order.
        /// </summary>
        public ushort ZLine
        {
            get 
            {
                return BitConverter.ToUInt16(_eeprom, Z_LINE_ADDR);
            }
            set 
            {
                // Any input is reduced to 50 or 75. Values below 50 become 50 and anything above
                // 50 becomes 75, so 60 is stored as 75.
                if (value < 50) value = 50;
                if (value > 50) value = 75;

                byte[] data = BitConverter.GetBytes(value);

                _eeprom[Z_LINE_ADDR] = data[0];
                _eeprom[Z_LINE_ADDR + 1] = data[1];
            }
        }

        /// <summary>
        /// The setter stores any nonzero value as 1 and zero as 0. The getter returns the raw byte,
        /// which can be 255 when erased.
        /// </summary>
        public byte PowerFlag
        {
            get
            {
                return _eeprom[PWR_FLAG_ADDR];
            }
            set 
            { 
                if (value > 0)
                    _eeprom[PWR_FLAG_ADDR] = 1;
                else
                    _eeprom[PWR_FLAG_ADDR] = 0;
            }
        }

        /// <summary>
        /// Stored in delay_base_time units. A setting of 500 is stored as 25 and read back as 500.
        /// </summary>
        public decimal ValuePrintDelay
        {
            get 
            {
                return (decimal)_eeprom[DELAY_VALUE_ADDR] * Settings.delay_base_time;
            }
            set 
            {
                // Dividing and casting to byte drops the fraction, so 510 becomes 25 and reads
                // back as 500. A quotient of 256 or more cannot be converted to byte and throws
                // OverflowException.
                _eeprom[DELAY_VALUE_ADDR] = (byte)(value / Settings.delay_base_time);
            }
        }

        public decimal ScaleDelay
        {
            get
            {
                return (decimal)_eeprom[scale_delay_addr] * Settings.delay_base_time;
            }
            set
            {
                _eeprom[scale_delay_addr] = (byte)(value / Settings.delay_base_time);
            }
        }
        public decimal ScalePeakDelay
        {
            get 
            {
                return (decimal)_eeprom[SCALE_PEAK_DELAY_ADDR] * Settings.delay_base_time;
            }
            set 
            {
                _eeprom[SCALE_PEAK_DELAY_ADDR] = (byte)(value / Settings.delay_base_time);
            }
        }
        /// <summary>
        /// Stored as a raw byte with no range check in the setter. CorrectValues later caps it at
        /// CurrentSensorMaxI for the selected sensor.
        /// </summary>
        public decimal CurrentScaleIMax
        {
            get
            {
                return _eeprom[current_sensor_scale_i_max_addr];
            }
            set
            {
                _eeprom[current_sensor_scale_i_max_addr] = (byte)value;
            }
        }

        /// <summary>
        /// Maps the sensor code at offset 33 to a part name. Codes outside 0–3, such as an erased
        /// 255, give an empty string.
        /// </summary>
        public string CurrentSensorTypeString
        {
            get
            {
                switch (_eeprom[current_sensor_type_addr])
                {
                    case 0:
                        return "ACS712-5A";
                    case 1:
                        return "ACS712-20A";
                    case 2:
                        return "ACS712-30A";
                    case 3:
                        return "BTS50085";
                    default:
                        return "";
                }
            }
        }
        public byte CurrentSensorType
        {
            get
            {
                return _eeprom[current_sensor_type_addr];
            }
            set
            {
                // Codes above 3 are ignored and leave the stored code as it was. The value >= 0
                // test is always true for a byte.
                if (value >= 0 && value < 4)
                    _eeprom[current_sensor_type_addr] = value;
            }
        }

        /// <summary>
        /// Full-scale current for the selected sensor code. Unknown codes fall back to 5, the same
        /// as code 0.
        /// </summary>
        public byte CurrentSensorMaxI
        {
            get
            {
                switch(_eeprom[current_sensor_type_addr])
                {
                    case 0:
                        return 5;
                    case 1:
                        return 20;
                    case 2:
                        return 30;
                    case 3:
                        return 63;
                    default:
                        return 5;
                }
            }
        }

        /// <summary>
        /// Stored raw at offsets 6–7 with no range check.
        /// </summary>
        public ushort Koeff
        {
            get 
            {
                return BitConverter.ToUInt16(_eeprom, KOEFF_ADDR);
            }
            set 
            {
                byte[] data = BitConverter.GetBytes(value);

                _eeprom[KOEFF_ADDR] = data[0];
                _eeprom[KOEFF_ADDR + 1] = data[1];
            }
        }
        public decimal FanStartTemperature
        {
            get 
            {
                return _eeprom[TEMPERATURE_FAN_START_ADDR];
            }
            set 
            {
                // Values outside 0–100 are silently ignored rather than clamped.
                if (value >= FAN_TEMPERATURE_MIN && value <= FAN_START_TEMPERATURE_MAX)
                    _eeprom[TEMPERATURE_FAN_START_ADDR] = (byte)value;
            }
        }
        /// <summary>
        /// Accepts 0 to 8. Other values leave the stored count unchanged.
        /// </summary>
        public decimal FanSteps
        {
            get 
            {
                return _eeprom[fan_steps_addr];
            }
            set 
            {
                if (value >= FAN_STEPS_MIN && value <= FAN_STEPS_MAX)
                    _eeprom[fan_steps_addr] = (byte)value;
            }
        }
        /// <summary>
        /// The seven fan thresholds stay strictly ascending. Slot n (1 to 7) accepts n−1 to
        /// 120−(7−n), which leaves room for the slots above and below it. A setter that stores a
        /// value pushes the next slot up to value+1 if it is not already higher, and the previous
        /// slot down to value−1 if it is not already lower. Each pushed slot runs its own setter,
        /// so the change cascades.
        /// </summary>
        public decimal FanTemp1
        {
            get 
            {
                return _eeprom[fan_temp1_addr];
            }
            set 
            {
                if (value >= FAN_TEMPERATURE_MIN && value <= (FAN_TEMPERATURE_MAX - 6))
                {
                    _eeprom[fan_temp1_addr] = (byte)value;

                    // Example: with slots 1–3 at 40, 45 and 50, setting slot 1 to 50 sets slot 2
                    // to 51. Slot 2 then raises slot 3 to 52, and the chain continues upward until
                    // a slot is already high enough.
                    if (value+1 > FanTemp2) FanTemp2 = value+1;
                }
            }
        }
        public decimal FanTemp2
        {
            get
            {
                return _eeprom[fan_temp2_addr];
            }
            set
            {
                if (value >= FAN_TEMPERATURE_MIN + 1 && value <= (FAN_TEMPERATURE_MAX - 5))
                {
                    _eeprom[fan_temp2_addr] = (byte)value;

                    if (value + 1 > FanTemp3) FanTemp3 = (byte)(value + 1);
                    // The downward push re-enters FanTemp1, whose own check against FanTemp2 finds
                    // value+1 equal to the new FanTemp2 and stops the recursion.
                    if (value - 1 < FanTemp1) FanTemp1 = (byte)(value - 1);
                }
            }
        }
        public decimal FanTemp3
        {
            get
            {
                return _eeprom[fan_temp3_addr];
            }
            set
            {
                if (value >= FAN_TEMPERATURE_MIN + 2 && value <= (FAN_TEMPERATURE_MAX - 4))
                {
                    _eeprom[fan_temp3_addr] = (byte)value;

                    if (value + 1 > FanTemp4) FanTemp4 = value + 1;
                    if (value - 1 < FanTemp2) FanTemp2 = value - 1;
                }
            }
        }
        public decimal FanTemp4
        {
            get 
            {
                return _eeprom[fan_temp4_addr];
            }
            set 
            {
                if (value >= FAN_TEMPERATURE_MIN + 3 && value <= (FAN_TEMPERATURE_MAX - 3))
                {
                    _eeprom[fan_temp4_addr] = (byte)value;

                    if (value + 1 > FanTemp5) FanTemp5 = value + 1;
                    if (value - 1 < FanTemp3) FanTemp3 = value - 1;
                }
            }
        }

        public decimal FanTemp5
        {
            get 
            {
                return _eeprom[fan_temp5_addr];
            }
            set 
            {
                if (value >= FAN_TEMPERATURE_MIN + 4 && value <= (FAN_TEMPERATURE_MAX - 2))
                {
                    _eeprom[fan_temp5_addr] = (byte)value;

                    if (value + 1 > FanTemp6) FanTemp6 = value + 1;
                    if (value - 1 < FanTemp4) FanTemp4 = value - 1;
                }
            }
        }

        public decimal FanTemp6
        {
            get
            {
                return _eeprom[fan_temp6_addr];
            }
            set
            {
                if (value >= FAN_TEMPERATURE_MIN + 5 && value <= (FAN_TEMPERATURE_MAX - 1))
                {
                    _eeprom[fan_temp6_addr] = (byte)value;

                    if (value + 1 > FanTemp7) FanTemp7 = value + 1;
                    if (value - 1 < FanTemp5) FanTemp5 = value - 1;
                }
            }
        }

        public decimal FanTemp7
        {
            get 
            {
                return _eeprom[fan_temp7_addr];
            }
            set 
            {
                if (value >= FAN_TEMPERATURE_MIN + 6 && value <= FAN_TEMPERATURE_MAX)
                {
                    _eeprom[fan_temp7_addr] = (byte)value;

                    // Only a downward push, because slot 7 is the top of the chain and accepts up
                    // to 120.
                    if (value - 1 < FanTemp6) FanTemp6 = value - 1;
                }
            }
        }
        public decimal FanPWM1
        {
            get 
            {
                // The PWM duty is stored complemented in EEPROM; see ComplementByte. The getter
                // undoes this, so callers always see the plain 0–255 duty.
                return ComplementByte(_eeprom[fan_pwm1_addr]);
            }
            // Casting the decimal to byte truncates fractions, and values above 255 throw
            // OverflowException before the complement is taken.
            set 
            {
                _eeprom[fan_pwm1_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM2
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm2_addr]);
            }
            set
            {
                _eeprom[fan_pwm2_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM3
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm3_addr]);
            }
            set
            {
                _eeprom[fan_pwm3_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM4
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm4_addr]);
            }
            set
            {
                _eeprom[fan_pwm4_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM5
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm5_addr]);
            }
            set
            {
                _eeprom[fan_pwm5_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM6
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm6_addr]);
            }
            set
            {
                _eeprom[fan_pwm6_addr] = ComplementByte((byte)value);
            }
        }

        public decimal FanPWM7
        {
            get
            {
                return ComplementByte(_eeprom[fan_pwm7_addr]);
            }
            set
            {
                _eeprom[fan_pwm7_addr] = ComplementByte((byte)value);
            }
        }

        /// <summary>
        /// Individual interval accessors with no range check. SeqDelay is the setter that keeps
        /// intervals 0–3 and the relay interval consistent.
        /// </summary>
        public decimal Seq0
        {
            get 
            {
                return (decimal)_eeprom[seq_time_interval0_addr] * delay_base_time;
            }
            set 
            {
                _eeprom[seq_time_interval0_addr] = (byte)(value / delay_base_time);
            }
        }

        public decimal Seq1
        {
            get 
            {
                return (decimal)_eeprom[seq_time_interval1_addr] * delay_base_time;
            }
            set 
            {
                _eeprom[seq_time_interval1_addr] = (byte)(value / delay_base_time);
            }
        }

        public decimal Seq2
        {
            get
            {
                return (decimal)_eeprom[seq_time_interval2_addr] * delay_base_time;
            }
            set 
            {
                _eeprom[seq_time_interval2_addr] = (byte)(value / delay_base_time);
            }
        }

        public decimal Seq3
        {
            get
            {
                return (decimal)_eeprom[seq_time_interval3_addr] * delay_base_time;
            }
            set
            {
                _eeprom[seq_time_interval3_addr] = (byte)(value / delay_base_time);
            }
        }

        public decimal SeqPARelayDelay
        {
            get
            {
                return (decimal)_eeprom[seq_pa_relay_time_interval_addr] * delay_base_time;
            }
            set
            {
                _eeprom[seq_pa_relay_time_interval_addr] = (byte)(value / delay_base_time);
            }
        }

        /// <summary>
        /// Reads interval 1 only. The setter writes the same value into intervals 1 and 2 and the
        /// PA relay interval, then forces intervals 0 and 3 to zero.
        /// </summary>
        public decimal SeqDelay
        {
            get 
            {
                return (decimal)_eeprom[seq_time_interval1_addr] * delay_base_time;
            }
            set 
            {
                // Input above 50 units (1000 in property units) is clamped to 50 in all three
                // slots.
                if (value / delay_base_time > SEQ_MAX)
                {
                    _eeprom[seq_time_interval1_addr] = SEQ_MAX;
                    _eeprom[seq_time_interval2_addr] = SEQ_MAX;
                    _eeprom[seq_pa_relay_time_interval_addr] = SEQ_MAX;
                }
                else
                if ((BoardID > 2) && (value == 0))
                {
                    // On boards with ID above 2 a request of 0 is raised to 1 unit, that is 20 in
                    // property units.
                    _eeprom[seq_time_interval1_addr] = SEQ_MIN_DELAY;
                    _eeprom[seq_time_interval2_addr] = SEQ_MIN_DELAY;
                    _eeprom[seq_pa_relay_time_interval_addr] = SEQ_MIN_DELAY;
                }
                else
                    _eeprom[seq_time_interval1_addr] = _eeprom[seq_time_interval2_addr] = _eeprom[seq_pa_relay_time_interval_addr]
                        = (byte)(value / delay_base_time);
                // Runs on every branch, so intervals 0 and 3 are always zero after this setter.
                _eeprom[seq_time_interval0_addr] = 0;
                _eeprom[seq_time_interval3_addr] = 0;
            }
        }

        /// <summary>
        /// Accepts 10 to 119. If the new value is not below warning 2, warning 2 is moved to value
        /// + 1, so warning 1 stays strictly below warning 2.
        /// </summary>
        public byte TemperatureWarning1
        {
            get 
            {
                return _eeprom[temperature_warning1_addr];
            }
            set 
            {
                if (value >= temperature_warning_min && value < temperature_warning_max)
                {
                    if (value < _eeprom[temperature_warning2_addr])
                        _eeprom[temperature_warning1_addr] = value;
                    else
                    {
                        _eeprom[temperature_warning1_addr] = value;
                        // Example: warning 2 is 70 and warning 1 is set to 75, so 75 is stored and
                        // warning 2 becomes 76.
                        value = (byte)(value + 1);
                        _eeprom[temperature_warning2_addr] = value;
                    }
                }
            }
        }

        public byte TemperatureWarning2
        {
            get 
            {
                return _eeprom[temperature_warning2_addr];
            }
            set 
            {
                // Accepts 11 to 120. If the new value is at or below warning 1, warning 1 is moved
                // to value − 1.
                if (value > temperature_warning_min && value <= temperature_warning_max)
                {
                    if (value <= _eeprom[temperature_warning1_addr])
                    {
                        _eeprom[temperature_warning2_addr] = value;
                        value = (byte)(value - 1);
                        _eeprom[temperature_warning1_addr] = value;
                    }
                    else
                        _eeprom[temperature_warning2_addr] = value;
                }
            }
        }

        /// <summary>
        /// Ratio stored in thousandths as a two-byte value at 37–38. For example 1.8 is stored as
        /// 1800.
        /// </summary>
        public decimal SwrWarning1
        {
            get 
            {
                return (decimal)BitConverter.ToUInt16(_eeprom, swr_warning1_addr) / 1000;
            }
            set 
            {
                // The decimal-to-UInt16 cast truncates fractions of a thousandth and throws
                // OverflowException for ratios of 65.536 and above. Values outside 1000–10000 are
                // then ignored.
                UInt16 data = (UInt16)(value * 1000);
                if (data >= swr_warning_min && data <= swr_warning_max)
                {
                    if (data <= BitConverter.ToUInt16(_eeprom, swr_warning2_addr))
                    {
                        byte[] bytes = BitConverter.GetBytes(data);
                        _eeprom[swr_warning1_addr] = bytes[0];
                        _eeprom[swr_warning1_addr + 1] = bytes[1];
                    }
                    else
                    {
                        // A warning 1 above warning 2 is written into both slots, so the two end
                        // up equal rather than warning 1 exceeding warning 2.
                        byte[] bytes = BitConverter.GetBytes(data);
                        _eeprom[swr_warning1_addr] = bytes[0];
                        _eeprom[swr_warning1_addr + 1] = bytes[1];
                        _eeprom[swr_warning2_addr] = bytes[0];
                        _eeprom[swr_warning2_addr + 1] = bytes[1];
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of SwrWarning1. A value below warning 1 is written into both slots, keeping
        /// warning 2 at or above warning 1.
        /// </summary>
        public decimal SwrWarning2
        {
            get 
            {
                return (decimal)BitConverter.ToUInt16(_eeprom, swr_warning2_addr) / 1000;
            }
            set 
            {
                UInt16 data = (UInt16)(value * 1000);
                if (data >= swr_warning_min && data <= swr_warning_max)
                {
                    if (data >= BitConverter.ToUInt16(_eeprom, swr_warning1_addr))
                    {
                        byte[] bytes = BitConverter.GetBytes(data);
                        _eeprom[swr_warning2_addr] = bytes[0];
                        _eeprom[swr_warning2_addr + 1] = bytes[1];
                    }
                    else
                    {
                        byte[] bytes = BitConverter.GetBytes(data);
                        _eeprom[swr_warning1_addr] = bytes[0];
                        _eeprom[swr_warning1_addr + 1] = bytes[1];
                        _eeprom[swr_warning2_addr] = bytes[0];
                        _eeprom[swr_warning2_addr + 1] = bytes[1];
                    }
                }
            }
        }
        /// <summary>
        /// Accepts 10 to 120 and ignores other values.
        /// </summary>
        public byte TemperatureProtection
        {
            get 
            {
                return _eeprom[temperature_tx_protection_addr];
            }
            set 
            {
                if (value >= temperature_tx_protection_min && value <= temperature_tx_protection_max)
                {
                    _eeprom[temperature_tx_protection_addr] = value;
                }
            }
        }

        /// <summary>
        /// Stored in tenths as two bytes at 42–43. For example 2.5 is stored as 25.
        /// </summary>
        public decimal SwrProtection
        {
            get 
            {
                return (decimal)BitConverter.ToUInt16(_eeprom, swr_protection_addr) / 10;
            }
            set 
            {
                // Truncated to a byte, so 2.55 becomes 25. Ratios of 25.6 and above cannot be
                // converted to byte and throw OverflowException. Only 11 to 64 (1.1 to 6.4) is
                // stored.
                byte data = (byte)(value * 10);
                if (data >= swr_protection_min && data <= swr_protection_max)
                {
                    // Written as a signed 16-bit value but read back as unsigned. The two give the
                    // same bytes for the accepted range of 11 to 64.
                    byte[] bytes = BitConverter.GetBytes((Int16)data);
                    _eeprom[swr_protection_addr] = bytes[0];
                    _eeprom[swr_protection_addr + 1] = bytes[1];
                }
            }    
        }
        /// <summary>
        /// Any nonzero input is stored as 1, the same pattern as the other on/off flags below.
        /// </summary>
        public byte PowerCalcFlag
        {
            get 
            {
                return _eeprom[pwr_calc_flag_addr];
            }
            set 
            {
                if (value > 0)
                    _eeprom[pwr_calc_flag_addr] = 1;
                else
                    _eeprom[pwr_calc_flag_addr] = 0;
            }
        }

        public byte DisplayPeakValueFlag
        {
            get
            {
                return _eeprom[display_peak_value_flag_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[display_peak_value_flag_addr] = 1;
                else
                    _eeprom[display_peak_value_flag_addr] = 0;
            }
        }
        
        /// <summary>
        /// Values above 10 are clamped to 10. The byte cast truncates fractions.
        /// </summary>
        public decimal Hysteresis
        {
            get
            {
                return _eeprom[temp_hysteresis_addr];
            }
            set
            {
                if (value > TEMP_HYSTERESIS_MAX)
                    _eeprom[temp_hysteresis_addr] = TEMP_HYSTERESIS_MAX;
                else
                    _eeprom[temp_hysteresis_addr] = (byte)value;
            }
        }

        public byte UserStrFlag
        {
            get 
            {
                return _eeprom[user_str_flag_addr];
            }
            set 
            {
                if (value > 0)
                    _eeprom[user_str_flag_addr] = 1;
                else
                    _eeprom[user_str_flag_addr] = 0;
            }
        }

        /// <summary>
        /// Fixed 16-byte text field at offsets 53–68, decoded as UTF-8.
        /// </summary>
        public string UserStrValue
        {
            get 
            {
                // All 16 bytes are decoded, including the space padding. Erased 255 bytes are not
                // valid UTF-8 and decode as replacement characters.
                return Encoding.UTF8.GetString(_eeprom, user_str_value_addr, 16);
            }
            set 
            {
                byte[] data = Encoding.UTF8.GetBytes(value);
                // ConstrainedCopy writes at most the 16 bytes of the field. Multibyte UTF-8 characters
                // take more than one byte each, so the byte length can differ from the character count.
                Array.ConstrainedCopy(data, 0, _eeprom, user_str_value_addr, Math.Min(data.Length, 16));
                // Short text is padded with spaces so that no older bytes are left in the field.
                if (data.Length < 16)
                {
                    for (int i=data.Length; i < 16; i++)
                    {
                        _eeprom[user_str_value_addr + i] = (byte)' ';
                    }
                }
            }
        }

        public byte TemperatureDisplayFlag
        {
            get
            {
                return _eeprom[temperature_display_flag_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[temperature_display_flag_addr] = 1;
                else
                    _eeprom[temperature_display_flag_addr] = 0;
            }
        }
        public byte LNAEnable
        {
            get
            {
                return _eeprom[lna_enable_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[lna_enable_addr] = 1;
                else
                    _eeprom[lna_enable_addr] = 0;
            }
        }
        public byte PAEnable
        {
            get
            {
                return _eeprom[pa_enable_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[pa_enable_addr] = 1;
                else
                    _eeprom[pa_enable_addr] = 0;
            }
        }

        public byte SoundEnable
        {
            get
            {
                return _eeprom[sound_enable_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[sound_enable_addr] = 1;
                else
                    _eeprom[sound_enable_addr] = 0;
            }
        }

        public byte DisplayMeasurment
        {
            get
            {
                return _eeprom[disp_measurement_addr];
            }
            set
            {
                if (value > 0)
                    _eeprom[disp_measurement_addr] = 1;
                else
                    _eeprom[disp_measurement_addr] = 0;
            }
        }
        /// <summary>
        /// Stored without a range check. CorrectValues keeps it below FanSteps.
        /// </summary>
        public byte FanTXShift
        {
            get
            {
                return _eeprom[fan_tx_shift_addr];
            }
            set
            {
                _eeprom[fan_tx_shift_addr] = value;
            }
        }
        /// <summary>
        /// Raw byte with no validation and no default in InitEEPROMDefaults.
        /// </summary>
        public byte FanPWMFrequency
        {
            get
            {
                return _eeprom[fan_pwm_frequency_addr];
            }
            set
            {
                _eeprom[fan_pwm_frequency_addr] = value;
            }
        }
        /// <summary>
        /// Only a stored 1 counts as enabled, so an erased 255 reads as false.
        /// </summary>
        public bool SeqPARelayEnable
        {
            get
            {
                if (_eeprom[seq_pa_relay_enable_addr] == 1)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (value)
                    _eeprom[seq_pa_relay_enable_addr] = 1;
                else
                    _eeprom[seq_pa_relay_enable_addr] = 0;
            }
        }
        public bool DisplayFanStageTX
        {
            get
            {
                if (_eeprom[display_fan_stage_tx_addr] == 1)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (value)
                    _eeprom[display_fan_stage_tx_addr] = 1;
                else
                    _eeprom[display_fan_stage_tx_addr] = 0;
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Sends the address command, waits, then requires a carriage-return acknowledgement. It
        /// returns true or throws, so the false branches in its callers are not reached.
        /// </summary>
        private bool SetAddress()
        {
            Port.Write("A");
            Thread.Sleep(response_timeout);
            // Throws IOException if the board answers with anything other than '\r'.
            CheckBootloaderACK();
            return true;
        }

        /// <summary>
        /// Reads the first 100 EEPROM bytes into the image after the address command. Returns false
        /// only when Port is null and throws IOException if fewer than 100 bytes have arrived after
        /// the wait.
        /// </summary>
        public bool ReadEEPROM()
        {
            if (Port == null)
            {
                return false;
            }
            percent = 0;

            SetAddress();

            // Command character, then a 0 (apparently the start offset), then the byte count.
            char[] cmd = new char[3] { eeprom_read_cmd, (char)0, (char)eeprom_bytes };           

            Port.Write(cmd,0,3);

            Thread.Sleep(eeprom_read_timeout);
            // The reply is collected only if the full 100 bytes are waiting after the 500 ms
            // pause. There is no retry.
            if (Port.BytesToRead >= eeprom_bytes)
            {
                // Overwrites offsets 0–99, including the identity bytes, so BoardID and the
                // software version afterwards reflect the board.
                Port.Read(_eeprom, 0, eeprom_bytes);
                percent = 100;
                return true;
            }
            else
            {
                throw new IOException(COMM_ERROR_EXCEPTION_MESSAGE);
            }
        }

        /// <summary>
        /// Returns true only if everything received within 50 ms exactly matches the expected text.
        /// Extra, partial or no data gives false rather than an exception.
        /// </summary>
        public bool CheckDeviceID()
        {
            if (Port == null)
            {
                return false;
            }

            Port.Write(check_board_cmd);
            Thread.Sleep(response_timeout);
            string dev_id = Port.ReadExisting();
            if (dev_id == pa_control_board_response)
            {
                return true;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Reads one character, blocking up to the port's read timeout. If that timeout runs out,
        /// SerialPort throws TimeoutException.
        /// </summary>
        private void CheckBootloaderACK()
        {
            char rx_ack = (char)Port.ReadChar();
            if (rx_ack != '\r')
            {
                throw new IOException(COMM_ERROR_EXCEPTION_MESSAGE);
            }
        }

        /// <summary>
        /// Sends the address command, then the write command with 100 bytes from the image, waits
        /// 1000 ms and requires an acknowledgement. A bad acknowledgement throws IOException
        /// instead of returning false.
        /// </summary>
        public bool WriteEEPROM()
        {
            if (Port == null)
            {
                return false;
            }

            if (!SetAddress())
                return false;

            percent = 0;

            char[] cmd = new char[3] { eeprom_write_cmd, (char)0, (char)eeprom_bytes };

            Port.Write(cmd, 0, 3);
            // Only offsets 0–99 are sent. Bytes above 99 in the 1024-byte buffer never reach the
            // board.
            Port.Write(_eeprom, 0, eeprom_bytes);

            Thread.Sleep(eeprom_write_timeout);

            CheckBootloaderACK();

            percent = 100;
            return true;
        }

        /// <summary>
        /// Sends the erase command and waits for an acknowledgement. WriteFirmware calls it before
        /// any firmware data, and it needs Port to be open.
        /// </summary>
        private bool ChipErase()
        {
            char[] cmd = new char[1] { chip_erase_cmd };

            Port.Write(cmd, 0, 1);
            Thread.Sleep(eeprom_write_timeout);
            CheckBootloaderACK();
            return true;
        }
        /// <summary>
        /// Requires InitFirmware to have set firmware_size and DecomposeFirmware to have filled
        /// _firmware. Erases the chip, sends the address command, then writes the image in blocks
        /// of up to 128 bytes with an acknowledgement after each one.
        /// </summary>
        public bool WriteFirmware()
        {
            ChipErase();
            if (!SetAddress())
                return false;

            const int block_size = 128;
            int cnt = firmware_size;
            int addr = 0;

            byte[] cmd = new byte[3] { (byte)firmware_write_cmd, 0, block_size };

            // The loop runs while more than 128 bytes remain, so the last block holds 1 to 128
            // bytes. Example: 300 bytes are sent as 128, 128 and 44. After each full block percent
            // becomes 42 and then 85, using integer division, and reaches 100 at the end.
            while (cnt > block_size)
            {
                Port.Write(cmd, 0, 3);
                Port.Write(_firmware, addr, block_size);
                Thread.Sleep(100);
                CheckBootloaderACK();
                addr += block_size;
                cnt -= block_size;
                percent = (addr * 100) / firmware_size;
            }
            // Only the count byte changes for the final block. A firmware_size of 0 would send a
            // block with a count of zero.
            cmd[2] = (byte)cnt;
            Port.Write(cmd, 0, 3);
            Port.Write(_firmware, addr, cnt);
            Thread.Sleep(100);
            percent = 100;
            // The last acknowledgement is read after percent is set to 100, so a failure here
            // throws with progress already showing complete.
            CheckBootloaderACK();

            return true;
        }

        /// <summary>
        /// Sends the same block sequence as WriteFirmware with the verify command and no per-block
        /// acknowledgement, then sends the check command. The single reply character '0' means a
        /// mismatch; any other character returns true.
        /// </summary>
        public bool VerifyFirmware()
        {
            if (!SetAddress())
                return false;

            const int block_size = 128;
            int cnt = firmware_size;
            int addr = 0;

            byte[] cmd = new byte[3] { (byte)firmware_verify_cmd, 0, block_size };
            byte[] cmp = new byte[1] { (byte)verify_check_cmd };

            while (cnt > block_size)
            {
                Port.Write(cmd, 0, 3);
                Port.Write(_firmware, addr, block_size);
                Thread.Sleep(100);
                addr += block_size;
                cnt -= block_size;
                percent = (addr * 100) / firmware_size;
            }
            cmd[2] = (byte)cnt;
            Port.Write(cmd, 0, 3);
            Port.Write(_firmware, addr, cnt);
            Thread.Sleep(100);
            percent = 100;
            Port.Write(cmp, 0, 1);
            // Blocks until one character arrives or the port's read timeout throws.
            char answ = (char)Port.ReadChar();

            if( answ == '0' )
                return false;

            return true;
        }

        /// <summary>
        /// Saves the image up to its last byte that is not 255. An empty path writes nothing.
        /// </summary>
        public void SaveSettingToFile(string path)
        {
            // Scans down from offset 1023 past trailing 255 bytes. Example: if offset 76 is the
            // last byte that is not 255, the file is 77 bytes long. Dropped trailing 255s come
            // back on load, because LoadSettingFromFile clears the image to 255 first.
            int size = eeprom_buf_size - 1;
            while ((_eeprom[size] == 255)&&(size > 0)) size--;

            if (path != "")
            {
                // The device ID is written into byte 0 before copying, so saved files always pass
                // LoadSettingFromFile's first-byte check.
                _eeprom[DEVICE_ID_ADDR] = pa_control_board_device_id;
                byte[] temp = new byte[size + 1];
                Array.Copy(_eeprom, temp, size + 1);
                File.WriteAllBytes(path, temp);
            }
        }

        /// <summary>
        /// Accepts files of 5 to 100 bytes whose first byte is the device ID, and throws
        /// ArgumentException for anything else. An empty path does nothing.
        /// </summary>
        public void LoadSettingFromFile(string path)
        {
            byte[] temp = new byte[eeprom_buf_size];
            if (path != "")
            {
                temp = File.ReadAllBytes(path);
                if ((temp.Length > HEADER_SIZE) && (temp.Length <= eeprom_bytes))
                {
                    if (temp[0] == pa_control_board_device_id)
                    {
                        // Copies the current image's first four bytes over the file's, so the
                        // loaded settings keep the connected board's device ID, board ID and
                        // software version.
                        Array.Copy(_eeprom, temp, HEADER_SIZE);
                        // Offsets beyond the file's length become 255 instead of keeping earlier
                        // values. CorrectValues can then fill them with defaults.
                        ClearEEPROMBuf();
                        Array.Copy(temp, _eeprom, temp.Length);
                    }
                    else
                    {
                        throw new ArgumentException("Unknown file type");
                    }
                }
                else
                {
                    throw new ArgumentException("Unknown file type");
                }
            }
        }

        /// <summary>
        /// Parses and validates a firmware file already placed in firmware_file_buf by
        /// LoadFirmwareFromFile. The file is a 25-byte text header, four identity bytes, a firmware
        /// size and an EEPROM size, followed by the firmware bytes and then an EEPROM image. If
        /// every check passes, it hands over to DecomposeFirmware.
        /// </summary>
        public void InitFirmware(bool eeprom_overwrite, bool check_hw_ver = true)
        {
            // The expected header is the ASCII text "PA Control Board Firmware", 25 bytes long.
            byte[] header = new byte[25] {
                (byte)'P', (byte)'A', (byte)' ',
                (byte)'C', (byte)'o', (byte)'n', (byte)'t', (byte)'r', (byte)'o', (byte)'l', (byte)' ',
                (byte)'B', (byte)'o', (byte)'a', (byte)'r', (byte)'d', (byte)' ',
                (byte)'F', (byte)'i', (byte)'r', (byte)'m', (byte)'w', (byte)'a', (byte)'r', (byte)'e'};

            byte[] check_header = new byte[25];

            Array.Copy(firmware_file_buf, check_header, 25);

            // The identity bytes follow the text in the same order as offsets 0–3 of the settings
            // image.
            firmware_device_id = firmware_file_buf[DEVICE_ID_ADDR + 25];
            firmware_board_rev = firmware_file_buf[BOARD_ID_ADDR + 25];
            firmware_sw_maj = firmware_file_buf[SW_MAJ_ADDR + 25];
            firmware_sw_min = firmware_file_buf[SW_MIN_ADDR + 25];

            // Both sizes are read as signed 16-bit values from offsets 29 and 31.
            firmware_size = BitConverter.ToInt16(firmware_file_buf, 25 + HEADER_SIZE);
            eeprom_size = BitConverter.ToInt16(firmware_file_buf, 25 + HEADER_SIZE + 2);

            bool header_ok = true;
            for (int i = 0; i < 25; i++)
            {
                if (check_header[i] != header[i])
                    header_ok = false;
            }
            // Cleared before the checks, so a thrown exception always leaves firmware_ready false.
            firmware_ready = false;
            if (!header_ok)
            {
                throw new ArgumentException("Unknown file type");
            }
            if (firmware_device_id != pa_control_board_device_id)
            {
                throw new ArgumentException("File does not provide firmware for the PA Control Board");
            }
            // Passing check_hw_ver = false skips the board-revision match, but the
            // revision-specific size limits still apply.
            if (firmware_board_rev != BoardID && check_hw_ver)
            {
                throw new ArgumentException("Selected firmware is not compatible with H/W revision of PA Control Board");
            }
            // Revision 2 allows at most 14336 firmware bytes and revision 3 at most 30720.
            if ((firmware_board_rev == 2 && firmware_size > FIRMWARE_MAX_SIZE_REV2) ||
                (firmware_board_rev == 3 && firmware_size > FIRMWARE_MAX_SIZE_REV3))
            {
                throw new ArgumentException("Firmware size is not compatible with H/W revision of PA Control Board");
            }
            firmware_ready = true;
            DecomposeFirmware(eeprom_overwrite);
        }

        public void ClearEEPROMBuf()
        {
            for (int i = 0; i < eeprom_buf_size; i++)
            {
                _eeprom[i] = 255;
            }
        }
        public void ClearFirmwareBuf()
        {
            for (int i = 0; i < firmware_buf_size; i++)
            {
                _firmware[i] = 255;
            }
        }
        /// <summary>
        /// Fills _firmware from the parsed file and merges the file's EEPROM image into _eeprom.
        /// With eeprom_overwrite false, existing settings are kept and only erased (255) bytes are
        /// taken from the file. With it true, the image is cleared first, so every byte up to
        /// eeprom_size comes from the file.
        /// </summary>
        public void DecomposeFirmware(bool eeprom_overwrite)
        {
            ClearFirmwareBuf();
            if (eeprom_overwrite)
            {
                ClearEEPROMBuf();
            }

            if (firmware_ready)
            {
                // Firmware bytes start after the 33-byte header. Bytes past firmware_size keep the
                // 255 written by ClearFirmwareBuf.
                Array.ConstrainedCopy(firmware_file_buf, firmware_header_size, _firmware, 0, firmware_size);
                // The four identity bytes are always replaced, so BoardID and the software version
                // then describe the new firmware even when other settings are kept.
                Array.ConstrainedCopy(firmware_file_buf, firmware_header_size + firmware_size, _eeprom, 0, HEADER_SIZE);

                for (int i = HEADER_SIZE; i < eeprom_size; i++)
                {
                    // Example: with overwrite off, a stored ZLine of 75 is kept, while an offset
                    // left at 255, such as a newer setting the board never had, takes its value
                    // from the file.
                    if (_eeprom[i] == 255)
                    {
                        _eeprom[i] = firmware_file_buf[firmware_header_size + firmware_size + i];
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file without parsing it. InitFirmware must be called afterwards to
        /// validate it and set the sizes.
        /// </summary>
        public void LoadFirmwareFromFile(string path)
        {
            if (path != "")
            {
                firmware_file_buf = File.ReadAllBytes(path);
            }
        }

        /// <summary>
        /// Repairs the image after a read, load or merge: erased or out-of-range bytes get defaults
        /// or are clamped, and ordered thresholds are made consistent. Returns true if any repair
        /// set the flag. The FanSteps, hysteresis, relay-interval fill and fan shift adjustments do
        /// not set it.
        /// </summary>
        public bool CorrectValues()
        {
            bool cor_flag = false;

            // Any ZLine other than 50 or 75, such as an erased 0xFFFF, is reset to 50.
            if ((ZLine != 50) && (ZLine != 75))
            {
                ZLine = ZLINE_DEFAULT;
                cor_flag = true;
            }

            // Delay bytes above 100 raw units, including an erased 255, are replaced by their
            // defaults rather than clamped.
            if (_eeprom[DELAY_VALUE_ADDR] > VALUE_DELAY_MAX)
            {
                _eeprom[DELAY_VALUE_ADDR] = VALUE_DELAY_DEFAULT;
                cor_flag = true;
            }

            if (_eeprom[scale_delay_addr] > SCALE_DELAY_MAX)
            {
                _eeprom[scale_delay_addr] = SCALE_DELAY_DEFAULT;
                cor_flag = true;
            }

            if (_eeprom[SCALE_PEAK_DELAY_ADDR] > PEAK_DELAY_MAX)
            {
                _eeprom[SCALE_PEAK_DELAY_ADDR] = PEAK_DELAY_DEFAULT;
                cor_flag = true;
            }

            // With software version 1.0, code 3 is also treated as invalid and reset to code 2.
            if (CurrentSensorType >= CURRENT_SENSOR_TYPE_MAX && SWmin == 0 && SWmaj == 1)
            {
                CurrentSensorType = CURRENT_SENSOR_TYPE_DEFAULT;
                cor_flag = true;
            }

            if (CurrentSensorType > CURRENT_SENSOR_TYPE_MAX)
            {
                CurrentSensorType = CURRENT_SENSOR_TYPE_DEFAULT;
                cor_flag = true;
            }

            // Caps the current scale at the sensor's full scale. Example: sensor code 0 (5) with a
            // stored 30 becomes 5.
            if (CurrentScaleIMax > CurrentSensorMaxI)
            {
                CurrentScaleIMax = CurrentSensorMaxI;
                cor_flag = true;
            }

            // A value of 255 marks an erased byte. The setters accept the defaults here, so a
            // fully erased trio becomes 80, 60 and 70.
            if ( TemperatureProtection == 255)
            {
                TemperatureProtection = TEMPERATURE_TX_PROTECTION_DEFAULT;
                cor_flag = true;
            }
            if (TemperatureWarning1 == 255)
            {
                TemperatureWarning1 = TEMPERATURE_WARNING1_DEFAULT;
                cor_flag = true;
            }
            if (TemperatureWarning2 == 255)
            {
                TemperatureWarning2 = TEMPERATURE_WARNING2_DEFAULT;
                cor_flag = true;
            }

            if (TemperatureProtection > temperature_tx_protection_max)
            {
                TemperatureProtection = temperature_tx_protection_max;
                cor_flag = true;
            }
            // Enforces warning 1 < warning 2 < protection, in that order. Example: protection 80
            // and warning 2 at 90 gives warning 2 = 79; if warning 1 were 85, it then becomes 78.
            if (TemperatureWarning2 > TemperatureProtection)
            {
                TemperatureWarning2 = (byte)(TemperatureProtection - 1);
                cor_flag = true;
            }
            if (TemperatureWarning1 > TemperatureWarning2)
            {
                TemperatureWarning1 = (byte)(TemperatureWarning2 - 1);
                cor_flag = true;
            }

            // The getters divide by 10 or 1000, so multiplying back compares raw stored units. An
            // erased 0xFFFF reads as 6553.5 and is replaced by the 2.5 default.
            if (SwrProtection * 10 > swr_protection_max)
            {
                SwrProtection = SWR_PROTECTION_DEFAULT;
                cor_flag = true;
            }
            // Below 11 tenths the value is raised to the minimum of 1.1 rather than reset to the
            // default.
            if (SwrProtection * 10 < swr_protection_min)
            {
                SwrProtection = (decimal)swr_protection_min / 10;
                cor_flag = true;
            }
            if (SwrWarning1 * 1000 > swr_warning_max || SwrWarning1 * 1000 < swr_warning_min)
            {
                SwrWarning1 = SWR_WARNING1_DEFAULT;
                cor_flag = true;
            }
            if (SwrWarning2 * 1000 > swr_warning_max || SwrWarning2 * 1000 < swr_warning_min)
            {
                SwrWarning2 = SWR_WARNING2_DEFAULT;
                cor_flag = true;
            }
            // Enforces warning 1 ≤ warning 2 ≤ protection by stepping down 0.1. The setters'
            // 1.0–10.0 range check and their coupling still apply, so example warnings of 1.8 and
            // 2.5 with protection 2.0 become 1.8 and 1.9.
            if (SwrWarning1 > SwrWarning2)
            {
                SwrWarning1 = SwrWarning2 - 0.1m;
                cor_flag = true;
            }
            if (SwrWarning2 > SwrProtection)
            {
                SwrWarning2 = SwrProtection - 0.1m;
                cor_flag = true;
            } 

            // An erased 255 step count becomes 8, which the fan shift check at the end then uses.
            if (FanSteps > FAN_STEPS_MAX)
            {
                FanSteps = FAN_STEPS_MAX;
            }
            if (FanStartTemperature > FAN_START_TEMPERATURE_MAX)
            {
                FanStartTemperature = FAN_START_TEMPERATURE_DEFAULT;
                cor_flag = true;
            }
            // Upper caps match the FanTemp setters' ranges. Each setter can push neighbouring
            // slots, so later checks see the already adjusted values.
            if (FanTemp1 > (FAN_TEMPERATURE_MAX - 6))
            {
                FanTemp1 = (FAN_TEMPERATURE_MAX - 6);
                cor_flag = true;
            }
            if (FanTemp2 > (FAN_TEMPERATURE_MAX - 5))
            {
                FanTemp2 = (FAN_TEMPERATURE_MAX - 5);
                cor_flag = true;
            }
            if (FanTemp3 > (FAN_TEMPERATURE_MAX - 4))
            {
                FanTemp3 = (FAN_TEMPERATURE_MAX - 4);
                cor_flag = true;
            }
            if (FanTemp4 > (FAN_TEMPERATURE_MAX - 3))
            {
                FanTemp4 = (FAN_TEMPERATURE_MAX - 3);
                cor_flag = true;
            }
            if (FanTemp5 > (FAN_TEMPERATURE_MAX - 2))
            {
                FanTemp5 = (FAN_TEMPERATURE_MAX - 2);
                cor_flag = true;
            }
            if (FanTemp6 > (FAN_TEMPERATURE_MAX - 1))
            {
                FanTemp6 = (FAN_TEMPERATURE_MAX - 1);
                cor_flag = true;
            }
            if (FanTemp7 > FAN_TEMPERATURE_MAX)
            {
                FanTemp7 = FAN_TEMPERATURE_MAX;
                cor_flag = true;
            }

            if (FanTemp1 < FAN_TEMPERATURE_MIN)
            {
                FanTemp1 = FAN_TEMPERATURE_MIN;
                cor_flag = true;
            }
            if (FanTemp2 < FAN_TEMPERATURE_MIN + 1)
            {
                FanTemp2 = FAN_TEMPERATURE_MIN + 1;
                cor_flag = true;
            }
            if (FanTemp3 < FAN_TEMPERATURE_MIN + 2)
            {
                FanTemp3 = FAN_TEMPERATURE_MIN + 2;
                cor_flag = true;
            }
            if (FanTemp4 < FAN_TEMPERATURE_MIN + 3)
            {
                FanTemp4 = FAN_TEMPERATURE_MIN + 3;
                cor_flag = true;
            }
            if (FanTemp5 < FAN_TEMPERATURE_MIN + 4)
            {
                FanTemp5 = FAN_TEMPERATURE_MIN + 4;
                cor_flag = true;
            }
            if (FanTemp6 < FAN_TEMPERATURE_MIN + 5)
            {
                FanTemp6 = FAN_TEMPERATURE_MIN + 5;
                cor_flag = true;
            }
            if (FanTemp7 < FAN_TEMPERATURE_MIN + 6)
            {
                FanTemp7 = FAN_TEMPERATURE_MIN + 6;
                cor_flag = true;
            }

            // Reset to 0 rather than clamped to 10.
            if (Hysteresis > TEMP_HYSTERESIS_MAX)
            {
                Hysteresis = TEMP_HYSTERESIS_DEFAULT;
            }
            // Intervals 0 and 3 must be 0, since SEQ_MIN_DELAY - 1 is 0.
            if (_eeprom[seq_time_interval0_addr] > SEQ_MIN_DELAY - 1)
            {
                _eeprom[seq_time_interval0_addr] = SEQ0_DEFAULT;
                cor_flag = true;
            }
            // Boards with ID above 2 need a nonzero interval 1, so 0 is replaced by 2 units.
            if ( (BoardID > 2) && (_eeprom[seq_time_interval1_addr] == 0) )
            {
                _eeprom[seq_time_interval1_addr] = SEQ1_DEFAULT;
                cor_flag = true;
            }
            if (_eeprom[seq_time_interval1_addr] > SEQ_MAX)
            {
                _eeprom[seq_time_interval1_addr] = SEQ1_DEFAULT;
                cor_flag = true;
            }
            // Interval 2 and the PA relay interval are made equal to interval 1, matching what
            // SeqDelay writes.
            if (_eeprom[seq_time_interval2_addr] != _eeprom[seq_time_interval1_addr])
            {
                _eeprom[seq_time_interval2_addr] = _eeprom[seq_time_interval1_addr];
                cor_flag = true;
            }
            // An erased relay interval is filled without setting the flag, and the following check
            // then finds it equal.
            if (_eeprom[seq_pa_relay_time_interval_addr] == 255)
            {
                _eeprom[seq_pa_relay_time_interval_addr] = _eeprom[seq_time_interval1_addr];
            }
            if (_eeprom[seq_pa_relay_time_interval_addr] != _eeprom[seq_time_interval1_addr])
            {
                _eeprom[seq_pa_relay_time_interval_addr] = _eeprom[seq_time_interval1_addr];
                cor_flag = true;
            }
            if (_eeprom[seq_time_interval3_addr] > SEQ_MIN_DELAY - 1)
            {
                _eeprom[seq_time_interval3_addr] = SEQ3_DEFAULT;
                cor_flag = true;
            }

            // Erased bytes in the user string become spaces.
            for (int i=0; i < 16; i++)
            {
                if (_eeprom[user_str_value_addr + i] == 255)
                {
                    _eeprom[user_str_value_addr + i] = (byte)' ';
                    cor_flag = true;
                }
            }

            if (_eeprom[lna_enable_addr] > 1)
            {
                _eeprom[lna_enable_addr] = LNA_ENABLE_DEFAULT;
                cor_flag = true;
            }
            if (_eeprom[pa_enable_addr] > 1)
            {
                _eeprom[pa_enable_addr] = PA_ENABLE_DEFAULT;
                cor_flag = true;
            }
            if (_eeprom[sound_enable_addr] > 1)
            {
                _eeprom[sound_enable_addr] = SOUND_ENABLE_DEFAULT;
                cor_flag = true;
            }
            if (_eeprom[disp_measurement_addr] > 1)
            {
                _eeprom[disp_measurement_addr] = 1;
                cor_flag = true;
            }
            // The fan shift must be below the step count. Example: 4 steps with a shift of 255
            // sets the shift to 1, and 0 steps sets it to 0.
            if (_eeprom[fan_tx_shift_addr] >= _eeprom[fan_steps_addr])
            {
                if (_eeprom[fan_steps_addr] > 0)
                {
                    _eeprom[fan_tx_shift_addr] = 1; 
                }
                else
                {
                    _eeprom[fan_tx_shift_addr] = 0; 
                }
            }

            return cor_flag;
        }

        /// <summary>
        /// Used only by the FanPWM properties, to encode and decode the stored duty.
        /// </summary>
        private static byte ComplementByte(byte srcByte)
        {
            // The low byte of ~x is 255 − x, for example 65 is stored as 190 and 255 as 0.
            // Applying it twice gives back the original value, which is why both the getter and
            // the setter use it.
            Int16 val = (Int16)(~srcByte);
            byte[] data = BitConverter.GetBytes(val);
            return data[0];
        }
        
        /// <summary>
        /// Writes only the four identity bytes to the board. Unlike WriteEEPROM, a wrong
        /// acknowledgement returns false instead of throwing, but SetAddress can still throw.
        /// percent is reset to 0 and not raised to 100 here.
        /// </summary>
        public bool WriteEEPROMSWVer()
        {
            if (Port == null)
            {
                return false;
            }

            if (!SetAddress())
                return false;

            percent = 0;

            // Same write command as WriteEEPROM, with a count of 4 instead of 100.
            char[] cmd = new char[3] { eeprom_write_cmd, (char)0, (char)HEADER_SIZE };

            Port.Write(cmd, 0, 3);
            Port.Write(_eeprom, 0, HEADER_SIZE);

            Thread.Sleep(eeprom_write_timeout);

            char rx_ack = (char)Port.ReadChar();

            if (rx_ack == '\r')
            {
                return true;
            }
            else
                return false;
        }
        #endregion
    }    //class
}        //ns PAControlBoard
