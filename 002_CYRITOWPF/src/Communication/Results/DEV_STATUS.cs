/*
 * Parses a device status frame into bindable enum properties, one byte per field. Byte 0 is the
 * working mode and byte 1 the cooling phase. Byte 2 holds alarm flags, byte 3 the digital outputs
 * and byte 4 the digital inputs. Byte 5 holds the sensor faults and byte 6 the reset cause. Plain
 * enums must be defined values, while flag registers are checked with EnumHelper.IsValidFlag. The
 * constructor throws at the first invalid byte, so no partly parsed object is returned. Each
 * setter raises PropertyChanged only when the value actually changes.
 */
using NORNEZO.Localization;
using System;
using System.ComponentModel;

namespace NORNEZO.Communication.Results;

public class DEV_STATUS : INotifyPropertyChanged
{

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Byte 0: for example, 0x02 becomes HEATING, and 0x04 is undefined, so the constructor throws.
    /// </summary>
    public enum WorkingMode : byte
    {
        NONE = 0x00,
        COOLING = 0x01,
        HEATING = 0x02,
        STOP = 0x03,
    }

    public enum CoolingPhase : byte
    {
        COOLING = 0x00,
        DEFROST = 0x01,
        DRIPPING = 0x02,
    }

    /// <summary>
    /// Bit 2 has no named member; A3 is bit 1 and AKV is bit 3.
    /// </summary>
    [Flags]
    public enum AlarmReg : byte
    {
        None = 0b00000000,
        A1 = 0b00000001,
        A3 = 0b00000010,
        AKV = 0b00001000,

    }

    /// <summary>
    /// DOn sits at bit n-1, so 0b00000101 means DO1 and DO3 are set; bit 7 has no member.
    /// </summary>
    [Flags]
    public enum DO_Reg : byte
    {
        None = 0b00000000,
        DO1 = 0b00000001,
        DO2 = 0b00000010,
        DO3 = 0b00000100,
        DO4 = 0b00001000,
        DO5 = 0b00010000,
        DO6 = 0b00100000,
        DO7 = 0b01000000,
    }

    /// <summary>
    /// Only bit 0 is named.
    /// </summary>
    [Flags]
    public enum DI_Reg : byte
    {
        None = 0b00000000,
        DI1 = 0b00000001,
    }

    /// <summary>
    /// Faults for sensors C1 to C3 sit at bits 0 to 2.
    /// </summary>
    [Flags]
    public enum TemperatureSensorFault : byte
    {
        None = 0b00000000,
        C1 = 0b00000001,
        C2 = 0b00000010,
        C3 = 0b00000100,
    }

    /// <summary>
    /// Byte 6 must be 0 to 6; any larger value makes the constructor throw.
    /// </summary>
    public enum DeviceResetCause : byte
    {
        UNKNOWN = 0,
        LOW_POWER_RESET = 1,
        WINDOW_WATCHDOG_RESET = 2,
        INDEPENDENT_WATCHDOG_RESET = 3,
        SOFTWARE_RESET = 4,
        POWER_ON_POWER_DOWN_RESET = 5,
        EXTERNAL_RESET_PIN_RESET = 6,
    }

    WorkingMode _workingMode;
    public WorkingMode WorkingModeValue
    {
        get => _workingMode;
        set
        {
            if (_workingMode != value)
            {
                _workingMode = value;
                OnPropertyChanged(nameof(WorkingModeValue));
            }
        }
    }

    CoolingPhase _coolingPhase;
    public CoolingPhase CoolingPhaseValue
    {
        get => _coolingPhase;
        set
        {
            if (_coolingPhase != value)
            {
                _coolingPhase = value;
                OnPropertyChanged(nameof(CoolingPhaseValue));
            }
        }
    }

    AlarmReg _alarmReg;
    public AlarmReg AlarmRegValue
    {
        get => _alarmReg;
        set
        {
            if (_alarmReg != value)
            {
                _alarmReg = value;
                OnPropertyChanged(nameof(AlarmRegValue));
            }
        }
    }

    DO_Reg _do_Reg;
    public DO_Reg DO_RegValue
    {
        get => _do_Reg;
        set
        {
            if (_do_Reg != value)
            {
                _do_Reg = value;
                OnPropertyChanged(nameof(DO_RegValue));
            }
        }
    }

    DI_Reg _di_Reg;
    public DI_Reg DI_RegValue
    {
        get => _di_Reg;
        set
        {
            if (_di_Reg != value)
            {
                _di_Reg = value;
                OnPropertyChanged(nameof(DI_RegValue));
            }
        }
    }

    TemperatureSensorFault _temperatureSensorFault;
    public TemperatureSensorFault TemperatureSensorFaultValue
    {
        get => _temperatureSensorFault;
        set
        {
            if (_temperatureSensorFault != value)
            {
                _temperatureSensorFault = value;
                OnPropertyChanged(nameof(TemperatureSensorFaultValue));
            }
        }
    }

    DeviceResetCause _deviceResetCause;
    public DeviceResetCause DeviceResetCauseValue
    {
        get => _deviceResetCause;
        set
        {
            if (_deviceResetCause != value)
            {
                _deviceResetCause = value;
                OnPropertyChanged(nameof(DeviceResetCauseValue));
            }
        }
    }

    /// <summary>
    /// The array must hold at least seven bytes; a shorter one throws IndexOutOfRangeException at
    /// the first missing index, and extra bytes are ignored.
    /// </summary>
    public DEV_STATUS(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes), LocalizationService.GetString("Communication_ByteArrayNull"));
        }

        // Passing the raw byte works because the enum's underlying type is byte; Enum.IsDefined
        // throws ArgumentException when the value's type does not match it.
        if (Enum.IsDefined(typeof(WorkingMode), bytes[0]))
        {
            WorkingModeValue = (WorkingMode)bytes[0];
        }
        else
        {
            throw new Exception("Unknown WorkingMode");
        }

        if (Enum.IsDefined(typeof(CoolingPhase), bytes[1]))
        {
            CoolingPhaseValue = (CoolingPhase)bytes[1];
        }
        else
        {
            throw new Exception("Unknown CoolingPhase");
        }

        // The cast itself never fails, so validity rests on EnumHelper.IsValidFlag; for example,
        // 0b00001001 reads as A1 | AKV.
        AlarmReg newAlarmReg = (AlarmReg)bytes[2];
        if (EnumHelper.IsValidFlag(newAlarmReg))
        {
            AlarmRegValue = newAlarmReg;
        }
        else
        {
            throw new Exception("Unknown AlarmReg");
        }

        DO_Reg newDO_Reg = (DO_Reg)bytes[3];
        if (EnumHelper.IsValidFlag(newDO_Reg))
        {
            DO_RegValue = newDO_Reg;
        }
        else
        {
            throw new Exception("Unknown DO_Reg");
        }

        DI_Reg newDI_Reg = (DI_Reg)bytes[4];
        if (EnumHelper.IsValidFlag(newDI_Reg))
        {
            DI_RegValue = newDI_Reg;
        }
        else
        {
            throw new Exception("Unknown DI_Reg");
        }

        TemperatureSensorFault newTemperatureSensorFault = (TemperatureSensorFault)bytes[5];
        if (EnumHelper.IsValidFlag(newTemperatureSensorFault))
        {
            TemperatureSensorFaultValue = newTemperatureSensorFault;
        }
        else
        {
            throw new Exception("Unknown TemperatureSensorFault");
        }

        if (Enum.IsDefined(typeof(DeviceResetCause), bytes[6]))
        {
            DeviceResetCauseValue = (DeviceResetCause)bytes[6];
        }
        else
        {
            throw new Exception("Unknown DeviceResetCause");
        }
    }

}
