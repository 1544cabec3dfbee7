/*
 * Drives the app's MST serial protocol against PseudoTerminal, which plays the controller. Each
 * test installs a respond function through AnswerWith and calls a reader, setter or handler on a
 * PtyPort opened on the pty's slave path. It then checks the decoded result and the requests the
 * device recorded. Frame builds answers with the app's own RE_REQ serialisation, so the layout is
 * the one the app parses. The last tests cover the failure paths (bad CRC, error frame, silence,
 * wrong answer type) and their retry counts.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using CYRITO.Recorder;
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View.NastawyControls;
using Xunit;

namespace CYRITO.Tests;

public class SerialProtocolTests : IDisposable
{
    // The app's serial port on the pseudo-terminal. The pty is not in SerialPort.GetPortNames(), and the base SendData_MST hands
    // its answer to the WPF dispatcher (Application.Current, not loadable here): this one calls back at once, as the base does
    // when there is no dispatcher.
    sealed class PtyPort : SerialPortInterface
    {
        public PtyPort(string path) : base(path) { }
        protected override bool IsPortAvailable() => true;
        /// <summary>
        /// The exchange runs on the thread pool, and its result goes to the callback on that
        /// thread. Any exception becomes ERROR with a null answer.
        /// </summary>
        public override void SendData_MST(REQ req, ReceiveCallback_MST callback, double timeout = 3000) => Task.Run(async () =>
        {
            (RECEIVER_CODE, RE_REQ) result;
            try { result = await SendDataMstAsync(req, timeout); } catch { result = (RECEIVER_CODE.ERROR, null!); }
            callback?.Invoke(this, result.Item1, req, result.Item2);
        });
    }

    sealed class Answer : RE_REQ
    {
        /// <summary>
        /// Lets the tests build a response of any type from raw data bytes and serialise it with
        /// ToBytes.
        /// </summary>
        public Answer(ResponseType type, params byte[] data) : base(type, data) { }
    }

    /// <summary>
    /// The pty is created in the field initialiser, before the constructor body opens the app's
    /// port on its slave path.
    /// </summary>
    readonly PseudoTerminal _device = new();
    readonly PtyPort _port;

    public SerialProtocolTests() => _port = new PtyPort(_device.SlavePath);

    public void Dispose()
    {
        // The app's port is closed first, so the device's serving thread sees its side closed
        // before the master stream is disposed.
        _port.ClosePort();
        _device.Dispose();
    }

    void AnswerWith(Func<RequestType, byte[], byte[]?> respond) => _device.Respond = respond;
    static byte[] Frame(ResponseType type, params byte[] data) => new Answer(type, data).ToBytes();
    /// <summary>
    /// The copy is taken under the same lock the serving thread holds while adding, so assertions
    /// read a stable list.
    /// </summary>
    List<(RequestType Type, byte[] Data)> Requests { get { lock (_device.Requests) return _device.Requests.ToList(); } }

    [Fact]
    public async Task HelloIsAnsweredAt19200Baud()
    {
        // Every request gets a HELLO answer that carries no data.
        AnswerWith((_, _) => Frame(ResponseType.RE_REQ_HELLO));

        Result result = await ConnectionTester.CheckConnection(_port);

        Assert.True(result.Success);
        Assert.Equal(RequestType.REQ_HELLO, Assert.Single(Requests).Type);
        // After the check the port stays at 19200 baud, the rate at which HELLO was answered.
        Assert.Equal(19200, _port.Port.BaudRate);
    }

    [Fact]
    public async Task CounterIsReadByItsNumber()
    {
        // The answer is 1000 plus the first request byte, so reading counter 7 must return 1007,
        // which proves the number was sent.
        AnswerWith((_, data) => Frame(ResponseType.RE_REQ_GET_COUNTER, BitConverter.GetBytes(1000u + data[0])));

        CounterResult result = await CounterReader.GetCounterValue(_port, 7);

        Assert.Equal(1007u, result.CounterValue);
        // The counter number travels as two bytes, 7 then 0.
        Assert.Equal(new byte[] { 7, 0 }, Assert.Single(Requests).Data);
    }

    [Fact]
    public async Task TemperaturesAndDeviceStatusAreDecoded()
    {
        // Temperatures are 16-bit values with the low byte first: 215 and 0 give 215, 0xD8 and
        // 0xFF give 0xFFD8, which is -40, and 0 and 0 give 0.
        AnswerWith((type, _) => type == RequestType.REQ_GET_TEMPERATURE
            ? Frame(ResponseType.RE_REQ_GET_TEMPERATURE, 215 & 0xFF, 0, 0xD8, 0xFF, 0, 0)
            : Frame(ResponseType.RE_REQ_GET_DEV_STATUS, 1, 1, 1, 0b101, 1, 2, 4));

        TemperatureResult temperatures = await TemperatureReader.GetTemperature(_port);
        DevStatusResult status = await DevStatusGetter.GetDevStatus(_port);

        Assert.Equal(((short?)215, (short?)-40, (short?)0), (temperatures.TempA1, temperatures.TempA2, temperatures.TempA3));
        Assert.True(status.Success);
        Assert.Equal(DEV_STATUS.WorkingMode.COOLING, status.DevStatus.WorkingModeValue);
        Assert.Equal(DEV_STATUS.CoolingPhase.DEFROST, status.DevStatus.CoolingPhaseValue);
        // The status byte 0b101 has bits 0 and 2 set, which decode to DO1 | DO3.
        Assert.Equal(DEV_STATUS.DO_Reg.DO1 | DEV_STATUS.DO_Reg.DO3, status.DevStatus.DO_RegValue);
        Assert.Equal(DEV_STATUS.TemperatureSensorFault.C2, status.DevStatus.TemperatureSensorFaultValue);
        Assert.Equal(DEV_STATUS.DeviceResetCause.SOFTWARE_RESET, status.DevStatus.DeviceResetCauseValue);
    }

    // DOForcingHandler.GetDOs/SetDOs show a WPF MessageBox in their catch blocks, so their bodies cannot be compiled here:
    // the test runs the same handler one level below them.
    static Task<bool> RunDOForcing(string method, SerialPortInterface port, ObservableCollection<DigitalOutput> dos)
    {
        // Both the handler's constructor and its methods are non-public, so both are reached
        // through reflection with NonPublic | Instance.
        object handler = Activator.CreateInstance(typeof(DOForcingHandler), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { port, dos }, null)!;
        // Invoke returns the method's Task<bool> without awaiting it, and the caller awaits it.
        return (Task<bool>)typeof(DOForcingHandler).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(handler, null)!;
    }

    [Fact]
    public async Task DigitalOutputsAreReadAndForced()
    {
        var dos = new ObservableCollection<DigitalOutput>
        {
            new() { DO_Number = DO_Number.DO2, DO_State = DO_State.Auto },
            new() { DO_Number = DO_Number.DO5, DO_State = DO_State.On }
        };
        // A read of DO2 answers Auto and a read of any other output answers Off, each followed by
        // a 1 byte. Every other request gets an empty SET answer.
        AnswerWith((type, data) => type == RequestType.REQ_GET_DEVICE_DO
            ? Frame(ResponseType.RE_REQ_GET_DEVICE_DO, data[0] == 2 ? (byte)DO_State.Auto : (byte)DO_State.Off, 1)
            : Frame(ResponseType.RE_REQ_SET_DEVICE_DO));

        Assert.True(await RunDOForcing("RetrieveDOs", _port, dos));
        Assert.True(await RunDOForcing("SetStates", _port, dos));

        // LastForcedState follows the first byte of each read answer: Auto for DO2 and Off for
        // DO5.
        Assert.Equal(new[] { DO_State.Auto, DO_State.Off }, dos.Select(d => d.LastForcedState));
        Assert.All(dos, d => Assert.Equal(DO_State.On, d.LastConfirmedState));
        // Each SET request carries the output number and then its state byte. DO2 in Auto is sent
        // as 2, and DO5 in On as 1.
        Assert.Equal(new[] { new byte[] { 2, 2 }, new byte[] { 5, 1 } },
            Requests.Where(r => r.Type == RequestType.REQ_SET_DEVICE_DO).Select(r => r.Data));
    }

    [Fact]
    public async Task DigitalOutputsStopAfterAnAnswerOfAnotherType()
    {
        var dos = new ObservableCollection<DigitalOutput> { new() { DO_Number = DO_Number.DO1 }, new() { DO_Number = DO_Number.DO2 } };
        // Every request is answered with a counter frame, which is the wrong type for a DO read.
        AnswerWith((_, _) => Frame(ResponseType.RE_REQ_GET_COUNTER, 0, 0, 0, 0));

        Assert.False(await RunDOForcing("RetrieveDOs", _port, dos));
        await Task.Delay(500); // a frame sent after the failure would reach the device by now

        // Only the first read went out. The wrong answer type ends the pass over the outputs, and
        // nothing is retried.
        Assert.Single(Requests);
    }

    [Fact]
    public async Task DefrostIsOrderedAndReadBack()
    {
        // The respond function shares this variable: a SET stores its first data byte here, and a
        // GET answers with it.
        byte order = 0;
        AnswerWith((type, data) =>
        {
            if (type == RequestType.REQ_GET_DEFROST_FORCE) return Frame(ResponseType.RE_REQ_GET_DEFROST_FORCE, order);
            order = data[0];
            return Frame(ResponseType.RE_REQ_SET_DEFROST_FORCE);
        });

        Result set = await DefrostForceSetter.SetDefrostForceState(_port, DEFROST_FORCE.ActiveOrder);
        DefrostResult read = await DefrostForceGetter.GetDefrostForce(_port);

        Assert.True(set.Success);
        Assert.Equal(DEFROST_FORCE.ActiveOrder, read.DefrostForceState);

        // GET now answers 2, which the getter reports with Success false and the unknown-state
        // message.
        order = 2;
        DefrostResult failed = await DefrostForceGetter.GetDefrostForce(_port);
        Assert.Equal((false, LocalizationService.GetString("Communication_DefrostStateUnknown")), (failed.Success, failed.Message));
    }

    [Fact]
    public async Task DataLoggerIsSwitchedAndPowerStateRead()
    {
        AnswerWith((type, _) => type == RequestType.REQ_SET_RECORDER_STATE
            ? Frame(ResponseType.RE_REQ_SET_RECORDER_STATE)
            : Frame(ResponseType.RE_REQ_GET_POWER_STATE, (byte)DevicePowerState.On));

        Result logger = await RecorderHandler.SetRecorderState(_port, RecorderState.On);
        PowerResult power = await PowerGetter.GetPower(_port);

        Assert.True(logger.Success);
        // The logger switch is the first request, and its data is just the RecorderState byte.
        Assert.Equal(new byte[] { (byte)RecorderState.On }, Requests[0].Data);
        Assert.Equal(DevicePowerState.On, power.PowerState);
    }

    [Fact]
    public async Task ParameterIsReadWithTwoCharacterCodeAndWrittenWithThree()
    {
        // Each parameter request type gets its own answer: the old read gets -5, the new config
        // read gets 77, and anything else gets the empty SET answer. The values are four-byte
        // integers with the low byte first.
        AnswerWith((type, _) => type switch
        {
            RequestType.REQ_GET_PARAM_CFG => Frame(ResponseType.RE_REQ_GET_PARAM_CFG, BitConverter.GetBytes(-5)),
            RequestType.REQ_GET_PARAM_CFG_NEW => Frame(ResponseType.RE_REQ_GET_PARAM_CFG_NEW, BitConverter.GetBytes(77)),
            _ => Frame(ResponseType.RE_REQ_SET_PARAM_CFG_NEW)
        });

        ParameterResult read = await ParameterReader.GetParameter(_port, "q4");
        Result written = await ParameterSetter.SetParameter(_port, "nt1", 55, CancellationToken.None);
        CfgResult cfg = await NewParamCfgGetter.GetParameterValue(_port);

        Assert.Equal(-5, read.Value);
        Assert.Equal((true, 77), (cfg.Success, cfg.Value));
        Assert.True(written.Success);
        // The old read sends only the two ASCII characters of the code, with no padding.
        Assert.Equal(Encoding.ASCII.GetBytes("q4"), Requests[0].Data);
        // The write sends the three-character code and then 55 as four bytes, 0x37 0 0 0. As ASCII
        // that reads "7" and three NULs, hence "nt17\0\0\0".
        Assert.Equal((RequestType.REQ_SET_PARAM_CFG_NEW, "nt17\0\0\0"), (Requests[1].Type, Encoding.ASCII.GetString(Requests[1].Data)));
    }

    [Fact]
    public void RecorderSetIsNotSentWhenTheProgrammerCannotBeReset()
    {
        var codes = new List<SerialPortInterface.RECEIVER_CODE>();
        // An MRT_6 with the REJESTRATOR feature is the configuration whose SendData result is
        // checked below.
        var conf = new JSONConverter.NastawConf { deviceType = EDeviceType.MRT_6, deviceFeature = JSONConverter.NastawConf.DeviceFeature.REJESTRATOR };

        _port.SendData(new decimal[] { 1, -2 }, conf, (_, code) => codes.Add(code)); // the FTDI stand-in has no device to open

        // Exactly one callback arrives, and it carries FTDI_RESET_ERROR, so no other result is
        // reported for the send.
        Assert.Equal(SerialPortInterface.RECEIVER_CODE.FTDI_RESET_ERROR, Assert.Single(codes));
    }

    // DeviceLogReader.SaveLogsAsync takes a WPF ProgressBar, so the test cannot call it: it writes the same CSV from the codec.
    [Fact]
    public async Task LogRecordsBecomeCsvRowsThatTheRecorderLoads()
    {
        // The asserts below show that these two bytes give an index size of 2 and at least two
        // records.
        var codec = new RecorderLogCodec(new byte[] { 2, 0 });
        // Each record holds month, day, hour and minute, then three 16-bit temperatures, then
        // eight register bytes. The alarm byte is the seventh register byte, and it is the only
        // byte that changes, taking the record index.
        byte[] Record(byte alarm) => new byte[] { 2, 29, 23, 59, 0x19, 0xFF, 0x2C, 1, 0, 0, 2, 0x41, 1, 1, 1, 1, alarm, 1 };
        string path = Path.Combine(Path.GetTempPath(), $"h5-log-{Guid.NewGuid():N}.csv");
        File.WriteAllLines(path, new[] { "Timestamp (mm.dd hh:mm);TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;DI2;WorkingMode;CoolingPhase;AlarmReg;NightMode;" }
            .Concat(Enumerable.Range(0, (int)codec.Quantity).Select(i => codec.DecodeCsv(Record((byte)i), (uint)i, EDeviceType.MSTX))));

        RecorderDataset dataset = await new RecorderCsvService().LoadAsync(path);
        File.Delete(path);

        Assert.Equal(2, codec.IndexSize);
        // Index 1 is written into IndexSize bytes with the low byte first.
        Assert.Equal(new byte[] { 1, 0 }, codec.CreateRequest(1).Data);
        var first = dataset.Records[0];
        Assert.Equal((2, 29, 23, 59), (first.Time.Month, first.Time.Day, first.Time.Hour, first.Time.Minute));
        // Temperatures are tenths with the low byte first: 0x19 and 0xFF form 0xFF19, which is
        // -231 and so -23.1. 0x2C and 0x01 form 300, which gives 30.0.
        Assert.Equal((-23.1, 30.0, 0.0), (first.TempA1, first.TempA2, first.TempA3));
        Assert.Equal(new byte?[] { 2, 0x41, 1, 1, 1, 1, 0, 1 }, new[] { first.TSErrReg, first.DOReg, first.DIReg, first.DI2, first.WorkingMode, first.CoolingPhase, first.AlarmReg, first.NightMode });
        // Record 1 was built with alarm byte 1, while record 0 had 0.
        Assert.Equal((byte?)1, dataset.Records[1].AlarmReg);
        Assert.Throws<InvalidDataException>(() => codec.DecodeCsv(Record(8), 0, EDeviceType.MSTX)); // AKV alarm: outside the CSV
    }

    [Fact]
    public async Task AnswerWithBadCrcFailsAtOnce()
    {
        // The answer is otherwise valid. Inverting byte 5 makes the frame check fail.
        AnswerWith((_, _) => { var frame = Frame(ResponseType.RE_REQ_GET_TEMPERATURE, 0, 0, 0, 0, 0, 0); frame[5] ^= 0xFF; return frame; });

        TemperatureResult result = await TemperatureReader.GetTemperature(_port);

        Assert.Equal((false, LocalizationService.GetString("Communication_InvalidFrame")), (result.Success, result.Message));
        // A frame that fails the check is not retried: only one request reached the device.
        Assert.Single(Requests);
    }

    [Fact]
    public async Task ErrorFrameIsRetriedThenReported()
    {
        var error = new ERROR_FRAME(ERROR_FRAME.ERROR_FRAME_T.FLASH_ACCESS);
        AnswerWith((_, _) => error.ToBytes());

        TemperatureResult result = await TemperatureReader.GetTemperature(_port);

        Assert.Equal((false, LocalizationService.Format("Communication_DeviceResponseFormat", error.GetMessage())), (result.Success, result.Message));
        // An error frame is retried. The device sees the first try plus MAX_RETRY_COUNT more
        // before the device's message is reported.
        Assert.Equal(REQ.MAX_RETRY_COUNT + 1, Requests.Count);
    }

    [Fact]
    public async Task NoAnswerIsRetriedThenReported()
    {
        // No AnswerWith call here, so Respond keeps its default null answer and the device stays
        // silent. Each try waits until it times out.
        TemperatureResult result = await TemperatureReader.GetTemperature(_port);

        Assert.Equal((false, LocalizationService.GetString("Communication_NoDeviceResponse")), (result.Success, result.Message));
        Assert.Equal(REQ.MAX_RETRY_COUNT + 1, Requests.Count);
    }

    [Fact]
    public async Task AnswerOfAnotherTypeFailsAtOnce()
    {
        AnswerWith((_, _) => Frame(ResponseType.RE_REQ_GET_COUNTER, 0, 0, 0, 0));

        TemperatureResult result = await TemperatureReader.GetTemperature(_port);

        Assert.Equal((false, LocalizationService.GetString("Communication_UnexpectedResponse")), (result.Success, result.Message));
        // A wrong answer type fails at once, without a retry.
        Assert.Single(Requests);
    }
}
