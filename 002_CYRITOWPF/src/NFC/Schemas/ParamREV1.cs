/*
 * Defines the byte layout of a 512-byte NFC parameter memory image for one revision of device
 * settings. One static table lists each setting with its byte offset, width, signed or unsigned
 * type, a short code and a Polish description. A few entries also carry limits, a default, a
 * read-only flag or a fixed list of options. Sorted by offset, the entries fill bytes 12 through
 * 101 with no gaps, and the constants continue the map with a Matter pairing key, a QR code block
 * and padding up to byte 512. Every instance hands out the same shared table through Parameters.
 */
using NORNEZO.NFC.Model;
using NORNEZO.Parameter;
using System.Collections.Generic;
using System.Windows.Media.Animation;

namespace NORNEZO.NFC.Schemas
{
    /// <summary>
    /// Parameter set for layout REV1, usable wherever an INFCParameterSet is expected. It keeps no
    /// per-instance state: all data lives in constants and the static table, so each instance sees
    /// identical definitions. Units exist only in the Description text; for example EF is given in
    /// 0.1 h steps and CE in 0.5 h steps, so a stored 15 in EF reads as 1.5 h by that unit. When
    /// adding a parameter past byte 101, move MatterPairingKey11Offset and the constants after it
    /// so the regions stay back to back and still end at MemorySize.
    /// </summary>
    public class ParamREV1 : INFCParameterSet
    {
        /// <summary>
        /// Total size of the memory image in bytes. The regions in this class add up to it exactly:
        /// table parameters fill bytes 12 to 101, the pairing key 102 to 109, the QR code block 110
        /// to 131 and the padding 132 to 511, so 132 + 380 = 512. Any change to a region's offset
        /// or size must keep this sum. Otherwise the padding would either overlap another region or
        /// stop short of the end of the image.
        /// </summary>
        public const ushort MemorySize = 512;

        /// <summary>
        /// Start of the 8-byte pairing key region. It sits directly after the last table parameter,
        /// Ci, which lives at offset 101 with size 1 and therefore ends at 101 + 1 = 102. The
        /// parameter list itself does not describe these bytes; only this pair of constants gives
        /// their position. If the table grows beyond Ci, this offset has to move up by the same
        /// number of bytes, or the new entry would share bytes with the key.
        /// </summary>
        public const ushort MatterPairingKey11Offset = 102;
        /// <summary>
        /// Width of the pairing key region in bytes, covering offsets 102 through 109. It is
        /// declared as byte while the offsets are ushort, so C# promotes any arithmetic mixing the
        /// two to int. For example, MatterPairingKey11Offset + MatterPairingKey11Size evaluates to
        /// the int 110. That equals MatterPairingQRCodeOffset, which shows the two regions touch
        /// without overlapping.
        /// </summary>
        public const byte MatterPairingKey11Size = 8;

        /// <summary>
        /// Start of the QR code block, placed right after the pairing key: 102 + 8 = 110. None of
        /// the offsets here is computed from another; each is a hand-written literal. Resizing the
        /// key therefore means moving this offset, the padding offset and the padding size
        /// together, keeping every region contiguous and the total at 512.
        /// </summary>
        public const ushort MatterPairingQRCodeOffset = 110;
        /// <summary>
        /// Width of the QR code block: 22 bytes at offsets 110 through 131, so its last byte is 110
        /// + 22 − 1 = 131 and the block ends where the padding begins. Like the key size, it is a
        /// byte constant, so any future width above 255 would need a type change to ushort.
        /// </summary>
        public const byte MatterPairingQRCodeSize = 22;


        /// <summary>
        /// First byte after all described content: 110 + 22 = 132. Everything from here to the end
        /// of the 512-byte image belongs to the padding region, which carries no parameter
        /// definitions. It is the last region, so its offset plus PaddingSize must land exactly on
        /// MemorySize.
        /// </summary>
        public const ushort PaddingOffset = 132;
        /// <summary>
        /// Padding length that fills the image exactly: MemorySize − PaddingOffset = 512 − 132 =
        /// 380, covering offsets 132 through 511. Unlike the two byte-sized constants above, it is
        /// a ushort, because 380 does not fit in a byte (maximum 255). If any region before it
        /// grows, this value must shrink by the same amount to keep the total at 512.
        /// </summary>
        public const ushort PaddingSize = 380;

        /// <summary>
        /// Table of all parameter definitions, held in a static readonly field, built once when the
        /// type is first used and returned unchanged by every instance. Entries appear in ascending
        /// Offset order and tile bytes 12 to 101, each starting where the previous one ends. For
        /// example, the 2-byte 8y at 95 occupies bytes 95 and 96, so b7 follows at 97. SVNrev (4
        /// bytes) and 8y (2 bytes) are the only entries wider than one byte. Only nt and Ci set
        /// Minimum, only nt sets DefaultValue, and four entries carry an Options list.
        /// </summary>
        static readonly IReadOnlyList<NFCParameterDefinition> _parameters = new List<NFCParameterDefinition>
        {
             new NFCParameterDefinition
            {
                // Firmware revision, the first and widest entry: four bytes at offsets 12 through
                // 15, which is why the next entry starts at 16. It is the only definition with
                // IsReadOnly set. It is also the only entry whose Name does not end in an
                // underscore followed by its Code; every later entry follows that pattern, such as
                // RegulatorControlMode_LC with Code LC.
                Offset = 12,
                Size = 4,
                Type = NFCParameterType.Unsigned,
                Name = "SVNrev",
                Code = "",
                Description = "Rewizja Firmware",
                IsReadOnly = true
            },
            new NFCParameterDefinition
            {
                Offset = 16,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "RegulatorControlMode_LC",
                Code = "LC",
                Description = "Tryb pracy regulatora (0-chłodzenie, 1-grzanie)"
            },
            new NFCParameterDefinition
            {
                Offset = 17,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSetpointRangeLow_AF",
                Code = "AF",
                Description = "Dolny zakres nastawy [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 18,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSetpointRangeHigh_AH",
                Code = "AH",
                Description = "Górny zakres nastawy [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 19,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "RegulatorHysteresis_Hi",
                Code = "Hi",
                Description = "Histereza [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 20,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NightOperationMode_HE",
                Code = "HE",
                Description = "Tryb nocny (0/1)"
            },
            new NFCParameterDefinition
            {
                Offset = 21,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "MinUnitStandstillTime_FA",
                Code = "FA",
                Description = "Min. czas postoju [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 22,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "MinUnitOperationTime_Fi",
                Code = "Fi",
                Description = "Min. czas pracy [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 23,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "MaxUnitOperationTime_CE",
                Code = "CE",
                Description = "Max. czas pracy [0.5h]"
            },
            new NFCParameterDefinition
            {
                Offset = 24,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NumOfSupportedTempSensors_FC",
                Code = "FC",
                Description = "Liczba czujników (0:A1, 1:A1+A2...)"
            },
            new NFCParameterDefinition
            {
                Offset = 25,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "A3SensorMeasureFun_CA",
                Code = "CA",
                Description = "Funkcja A3 (0-odszr, 1-skrapl, 2-grzanie)"
            },
            new NFCParameterDefinition
            {
                Offset = 26,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "TypeOfAlgorithmControl..._Ei",
                Code = "Ei",
                Description = "Algorytm odszraniania (0-konw, 1-grzałki...)"
            },
            new NFCParameterDefinition
            {
                Offset = 27,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "ThresholdTempEndDefrost..._FE",
                Code = "FE",
                Description = "Temp. kończąca odszranianie [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 28,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TimeBetweenDefrostPhase_EC",
                Code = "EC",
                Description = "Interwał odszraniania [h] (lub tryby specjalne)"
            },
            new NFCParameterDefinition
            {
                Offset = 29,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "MaxDefrostPhaseTime_EF",
                Code = "EF",
                Description = "Max czas odszraniania [0.1h]"
            },
            new NFCParameterDefinition
            {
                Offset = 30,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DrippingPhaseTime_EH",
                Code = "EH",
                Description = "Czas ociekania [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 31,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DisplayLockDefrost..._HH",
                Code = "HH",
                Description = "Blokada wyświetlacza (0/1)"
            },
            new NFCParameterDefinition
            {
                Offset = 32,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "TimeDisplayLockAfter..._EE",
                Code = "EE",
                Description = "Czas blokady po ociekaniu [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 33,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "EvaporatorFanOutputCfg_HA",
                Code = "HA",
                Description = "Konfiguracja wentylatora parownika (0-4)"
            },
            new NFCParameterDefinition
            {
                Offset = 34,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "EvaporatorFanSwitchOn..._CC",
                Code = "CC",
                Maximum = 2,
                Options = new List<ParameterOption>
                {
                    new ParameterOption
                    {
                        // Options for CC list each allowed stored value. Tag is a long literal
                        // from 0 to 2, matching Maximum = 2, so every value in 0..2 has exactly
                        // one option. Content holds a string of the form MSTX_<code>_Option<n>,
                        // with n equal to the Tag. The Description names the same three choices (0
                        // time, 1 temperature, 2 time plus temperature). Adding a choice therefore
                        // means adding an option, raising Maximum and updating the description
                        // together.
                        Tag = 0L,
                        Content = "MSTX_CC_Option0"
                    },
                    new ParameterOption
                    {
                        Tag = 1L,
                        Content = "MSTX_CC_Option1"
                    },
                    new ParameterOption
                    {
                        Tag = 2L,
                        Content = "MSTX_CC_Option2"
                    }
                },
                Description = "Typ opóźnienia wentylatora (0-czas, 1-temp, 2-czas+temp)"
            },
            new NFCParameterDefinition
            {
                Offset = 35,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "EvaporatorFanSwitchOn..._HF",
                Code = "HF",
                Description = "Opóźnienie czasowe went. [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 36,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "EvaporatorFanSwitchOn..._CB",
                Code = "CB",
                Description = "Temperatura włączenia went. [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 37,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "CondenserFanAndHeater..._A8",
                Code = "A8",
                Description = "Konf. wyjścia skraplacza/grzałki (0-4)"
            },
            new NFCParameterDefinition
            {
                Offset = 38,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "AlarmTempSensorA3_CI",
                Code = "CI",
                Description = "Temp. alarmu A3 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 39,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "CondenserFanShutdownTemp_AC",
                Code = "AC",
                Description = "Temp. wyłączenia went. skraplacza [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 40,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "HysteresisSwitchOn..._A0",
                Code = "A0",
                Description = "Histereza went. skraplacza [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 41,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "BuzzerAlarmCfg_8A",
                Code = "8A",
                Maximum = 4,
                Options = new List<ParameterOption>
                {
                    new ParameterOption
                    {
                        // Buzzer configuration options, following the same pattern as CC with five
                        // choices. Tags 0L through 4L line up with Maximum = 4, and each Content
                        // string ends in Option followed by its Tag. The Description gives only
                        // the range (0-4) without naming the choices, so the option strings are
                        // the only per-value labels for this entry. No Minimum is set here, as for
                        // every entry except nt and Ci.
                        Tag = 0L,
                        Content = "MSTX_8A_Option0"
                    },
                    new ParameterOption
                    {
                        Tag = 1L,
                        Content = "MSTX_8A_Option1"
                    },
                    new ParameterOption
                    {
                        Tag = 2L,
                        Content = "MSTX_8A_Option2"
                    },
                    new ParameterOption
                    {
                        Tag = 3L,
                        Content = "MSTX_8A_Option3"
                    },
                    new ParameterOption
                    {
                        Tag = 4L,
                        Content = "MSTX_8A_Option4"
                    }
                },
                Description = "Konfiguracja buzzera (0-4)"
            },
            new NFCParameterDefinition
            {
                Offset = 42,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "LowTempThresholdAlarm..._88",
                Code = "88",
                Description = "Dolny próg alarmu A1 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 43,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HighTempThresholdAlarm..._8C",
                Code = "8C",
                Description = "Górny próg alarmu A1 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 44,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "AlarmActivationDelay..._80",
                Code = "80",
                Description = "Opóźnienie alarmu po Power-On [0.1h]"
            },
            new NFCParameterDefinition
            {
                Offset = 45,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "AlarmActivationDelay..._8E",
                Code = "8E",
                Description = "Opóźnienie alarmu po odszr. [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 46,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "AlarmActivationDelay..._8F",
                Code = "8F",
                Description = "Opóźnienie po wystąpieniu przyczyny [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 47,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "SetpoinTempForActive..._tc",
                Code = "tc",
                Description = "Nastawa temperatury (dzień) [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 48,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "SetpoinTempForActive..._tn",
                Code = "tn",
                Description = "Nastawa temperatury (noc) [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 49,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "SupportedTempSensorsType_F0",
                Code = "F0",
                Description = "Typ czujników (0-KTY, 1-NTC)"
            },
            new NFCParameterDefinition
            {
                Offset = 50,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorOffsetA1_A1",
                Code = "A1",
                Description = "Offset A1 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 51,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorOffsetA2_A2",
                Code = "A2",
                Description = "Offset A2 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 52,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorOffsetA3_A3",
                Code = "A3",
                Description = "Offset A3 [°C]"
            },
            new NFCParameterDefinition
            {
                Offset = 53,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorSlopeA1_o1",
                Code = "o1",
                Description = "Nachylenie krzywej A1 [krok 0.1]"
            },
            new NFCParameterDefinition
            {
                Offset = 54,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorSlopeA2_o2",
                Code = "o2",
                Description = "Nachylenie krzywej A2 [krok 0.1]"
            },
            new NFCParameterDefinition
            {
                Offset = 55,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "TempSensorSlopeA3_o3",
                Code = "o3",
                Description = "Nachylenie krzywej A3 [krok 0.1]"
            },
            new NFCParameterDefinition
            {
                Offset = 56,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NightModeStart_n1",
                Code = "n1",
                Description = "Godzina startu trybu nocnego"
            },
            new NFCParameterDefinition
            {
                Offset = 57,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NightModeStart_n2",
                Code = "n2",
                Description = "Minuta startu trybu nocnego"
            },
            new NFCParameterDefinition
            {
                Offset = 58,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NightModeEnd_n3",
                Code = "n3",
                Description = "Godzina końca trybu nocnego"
            },
            new NFCParameterDefinition
            {
                Offset = 59,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "NightModeEnd_n4",
                Code = "n4",
                Description = "Minuta końca trybu nocnego"
            },
            new NFCParameterDefinition
            {
                Offset = 60,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "RecorderSamplingTime_5t",
                Code = "5t",
                Description = "Próbkowanie rejestratora [min]"
            },
            new NFCParameterDefinition
            {
                Offset = 61,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "ModbusAddress_Ad",
                Code = "Ad",
                Description = "Adres Modbus Slave"
            },
            new NFCParameterDefinition
            {
                Offset = 62,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "UserCfgLock_bC",
                Code = "bC",
                Description = "Blokada nastaw użytkownika"
            },
            new NFCParameterDefinition
            {
                Offset = 63,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "ModbusBaudrate_br",
                Code = "br",
                Maximum = 9,
                Options = new List<ParameterOption>
                {
                    new ParameterOption
                    {
                        // Modbus baud rate selector with the longest option list in the table: ten
                        // entries, Tags 0L through 9L, matching Maximum = 9 and the description's
                        // range (0-9). With Maximum = 9, the single stored byte cannot hold a rate
                        // in bits per second directly. It acts as a selector among these ten
                        // options, each labelled MSTX_br_Option<n>.
                        Tag = 0L,
                        Content = "MSTX_br_Option0"
                    },
                    new ParameterOption
                    {
                        Tag = 1L,
                        Content = "MSTX_br_Option1"
                    },
                    new ParameterOption
                    {
                        Tag = 2L,
                        Content = "MSTX_br_Option2"
                    },
                    new ParameterOption
                    {
                        Tag = 3L,
                        Content = "MSTX_br_Option3"
                    },
                    new ParameterOption
                    {
                        Tag = 4L,
                        Content = "MSTX_br_Option4"
                    },
                    new ParameterOption
                    {
                        Tag = 5L,
                        Content = "MSTX_br_Option5"
                    },
                    new ParameterOption
                    {
                        Tag = 6L,
                        Content = "MSTX_br_Option6"
                    },
                    new ParameterOption
                    {
                        Tag = 7L,
                        Content = "MSTX_br_Option7"
                    },
                    new ParameterOption
                    {
                        Tag = 8L,
                        Content = "MSTX_br_Option8"
                    },
                    new ParameterOption
                    {
                        Tag = 9L,
                        Content = "MSTX_br_Option9"
                    }
                },
                Description = "Baudrate Modbus (0-9)"
            },
            new NFCParameterDefinition
            {
                Offset = 64,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "ModbusRxIdleExtraTimeout_ti",
                Code = "ti",
                Description = "Opóźnienie odpowiedzi Modbus"
            },
            new NFCParameterDefinition
            {
                Offset = 65,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "LightBlinkMode_8L",
                Code = "8L",
                Maximum = 2,
                Options = new List<ParameterOption>
                {
                    new ParameterOption
                    {
                        // Three options for light blinking on alarm, Tags 0L to 2L under Maximum =
                        // 2, mirroring the description's (0/1/2). It is the last entry with an
                        // Options list. The schedule entries that follow (E1–E6 and i1–i6 hours,
                        // H1–H2 days) are typed Signed, and the descriptions of E1, H1 and i1 use
                        // -1 as an off marker, a value an Unsigned type could not express.
                        Tag = 0L,
                        Content = "MSTX_8L_Option0"
                    },
                    new ParameterOption
                    {
                        Tag = 1L,
                        Content = "MSTX_8L_Option1"
                    },
                    new ParameterOption
                    {
                        Tag = 2L,
                        Content = "MSTX_8L_Option2"
                    }
                },
                Description = "Miganie światłem przy alarmie (0/1/2)"
            },
            new NFCParameterDefinition
            {
                Offset = 66,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E1",
                Code = "E1",
                Description = "Harmonogram roboczy 1 (Godz / -1=OFF)"
            },
            new NFCParameterDefinition
            {
                Offset = 67,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E2",
                Code = "E2",
                Description = "Harmonogram roboczy 2"
            },
            new NFCParameterDefinition
            {
                Offset = 68,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E3",
                Code = "E3",
                Description = "Harmonogram roboczy 3"
            },
            new NFCParameterDefinition
            {
                Offset = 69,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E4",
                Code = "E4",
                Description = "Harmonogram roboczy 4"
            },
            new NFCParameterDefinition
            {
                Offset = 70,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E5",
                Code = "E5",
                Description = "Harmonogram roboczy 5"
            },
            new NFCParameterDefinition
            {
                Offset = 71,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "WorkDayStartTime_E6",
                Code = "E6",
                Description = "Harmonogram roboczy 6"
            },
            new NFCParameterDefinition
            {
                Offset = 72,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayDayOfWeek_H1",
                Code = "H1",
                Description = "Dzień wolny 1 (0-6 / -1=OFF)"
            },
            new NFCParameterDefinition
            {
                Offset = 73,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayDayOfWeek_H2",
                Code = "H2",
                Description = "Dzień wolny 2"
            },
            new NFCParameterDefinition
            {
                Offset = 74,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i1",
                Code = "i1",
                Description = "Harmonogram wolny 1 (Godz / -1=OFF)"
            },
            new NFCParameterDefinition
            {
                Offset = 75,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i2",
                Code = "i2",
                Description = "Harmonogram wolny 2"
            },
            new NFCParameterDefinition
            {
                Offset = 76,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i3",
                Code = "i3",
                Description = "Harmonogram wolny 3"
            },
            new NFCParameterDefinition
            {
                Offset = 77,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i4",
                Code = "i4",
                Description = "Harmonogram wolny 4"
            },
            new NFCParameterDefinition
            {
                Offset = 78,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i5",
                Code = "i5",
                Description = "Harmonogram wolny 5"
            },
            new NFCParameterDefinition
            {
                Offset = 79,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "HolidayStartTime_i6",
                Code = "i6",
                Description = "Harmonogram wolny 6"
            },
            new NFCParameterDefinition
            {
                Offset = 80,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "LightManualMode_8n",
                Code = "8n",
                Description = "Ręczne sterowanie oświetleniem"
            },
            new NFCParameterDefinition
            {
                Offset = 81,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DefrostOrAlarmMode_8i",
                Code = "8i",
                Description = "Wybór funkcji DO2/DI1 (nieużywane)"
            },
            new NFCParameterDefinition
            {
                Offset = 82,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay1DelayOn_P0",
                Code = "P0",
                Description = "Zwłoka załączenia PK1 (Zero-cross)"
            },
            new NFCParameterDefinition
            {
                Offset = 83,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay1DelayOff_P1",
                Code = "P1",
                Description = "Zwłoka wyłączenia PK1"
            },
            new NFCParameterDefinition
            {
                Offset = 84,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay6DelayOn_P2",
                Code = "P2",
                Description = "Zwłoka załączenia PK6"
            },
            new NFCParameterDefinition
            {
                Offset = 85,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay6DelayOff_P3",
                Code = "P3",
                Description = "Zwłoka wyłączenia PK6"
            },
            new NFCParameterDefinition
            {
                Offset = 86,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay3DelayOn_P4",
                Code = "P4",
                Description = "Zwłoka załączenia PK3"
            },
            new NFCParameterDefinition
            {
                Offset = 87,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay3DelayOff_P5",
                Code = "P5",
                Description = "Zwłoka wyłączenia PK3"
            },
            new NFCParameterDefinition
            {
                Offset = 88,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay4DelayOn_P6",
                Code = "P6",
                Description = "Zwłoka załączenia PK4"
            },
            new NFCParameterDefinition
            {
                Offset = 89,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay4DelayOff_P7",
                Code = "P7",
                Description = "Zwłoka wyłączenia PK4"
            },
            new NFCParameterDefinition
            {
                Offset = 90,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay5DelayOn_P8",
                Code = "P8",
                Description = "Zwłoka załączenia PK5"
            },
            new NFCParameterDefinition
            {
                Offset = 91,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "Relay5DelayOff_P9",
                Code = "P9",
                Description = "Zwłoka wyłączenia PK5"
            },
            new NFCParameterDefinition
            {
                Offset = 92,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DI2Mode_8r",
                Code = "8r",
                Description = "Tryb wejścia DI2 (0-NO, 1-NC)"
            },
            new NFCParameterDefinition
            {
                Offset = 93,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DO6Mode_8u",
                Code = "8u",
                Description = "Wybór trybu pracy wyjścia DO6 (0 - Wyjście - Sterowanie światłem, 1 - Wyjście - Sygnalizacja alarmu)"
            },
            new NFCParameterDefinition
            {
                Offset = 94,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DI1Mode_8b",
                Code = "8b",
                Description = "Wybór funkcjonalności wejście DI1"
            },
            new NFCParameterDefinition
            {
                Offset = 95,
                Size = 2,
                Type = NFCParameterType.Unsigned,
                Name = "EnergyMeterScalingFactor_8y",
                Code = "8y",
                Description = "Współczynnik skalowania wejścia impulsowego licznika energii [imp/kWh]"
            },
            new NFCParameterDefinition
            {
                Offset = 97,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DayLightSavingTime_b7",
                Code = "b7",
                Description = "Automatyczna zmiany czasu z zimowego na letni i odwrotnie:"
            },
            new NFCParameterDefinition
            {
                Offset = 98,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "RTCDefrostPhase_rt",
                Code = "rt",
                Description = "Uruchomienia fazy odszraniani przez RTC"
            },
            new NFCParameterDefinition
            {
                Offset = 99,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "DefrostDelayTime_Ed",
                Code = "Ed",
                Description = "Minimalny czas między uruchomieniem kolejnych cykli odszraniania"
            },
            new NFCParameterDefinition
            {
                Offset = 100,
                Size = 1,
                Type = NFCParameterType.Unsigned,
                Name = "MatterDeviceNetworkDetach_nt",
                Code = "nt",
                Minimum = 0,
                Maximum = 1,
                DefaultValue = 0,
                Description = "Aktywacja odpięcia urządzenia z sieci Matter"
            },
            new NFCParameterDefinition
            {
                Offset = 101,
                Size = 1,
                Type = NFCParameterType.Signed,
                Name = "EvaporatorFanSwitchOffTemp_Ci",
                Code = "Ci",
                Minimum = -40,
                Maximum = 10,
                Description = "Temperatura opóźnionego wyłączenia wentylatora parownika podczas odszraniania. Zakres regulacji: od −40°C do +10°C."
            },
        };

        /// <summary>
        /// Returns the shared static table, so every instance and every caller gets the same list
        /// object, and the call allocates nothing. Through the IReadOnlyList type, callers get only
        /// count, index and enumeration access, with no add or remove members. Position, width and
        /// limits of each setting come from the entries of this one list.
        /// </summary>
        public IReadOnlyList<NFCParameterDefinition> Parameters => _parameters;
    }
}
