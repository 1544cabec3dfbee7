/*
 * Tests NFCParameterService over NFCService with Reader, a fake transport that answers each
 * request report straight away from an array of ParamREV1.MemorySize bytes. Each test gets a new
 * instance, and so a fresh Reader. Service builds a new service around that Reader on every
 * access. Requests records the message type of each report sent, so a test can check the exact
 * exchange or see that validation refused a write before anything was sent.
 */
using System.Buffers.Binary;
using NORNEZO.NFC;
using NORNEZO.NFC.Enums;
using NORNEZO.NFC.Interfaces;
using NORNEZO.NFC.Model;
using NORNEZO.NFC.Parameters;
using NORNEZO.NFC.Schemas;
using Xunit;

namespace CYRITO.Tests;

public class NfcTests
{
    /// <summary>Answers 64-byte reports like the HID reader, over a 512-byte tag memory.</summary>
    sealed class Reader : ITransport
    {
        public readonly byte[] Memory = new byte[ParamREV1.MemorySize];
        public readonly List<MessageType> Requests = new();
        public byte? Error;
        public int IdShift;
        byte[] _answer = [];

        /// <summary>
        /// Request layout as parsed here: byte 4 holds the payload length plus 2, byte 5 the type,
        /// byte 6 the message id, and the payload starts at byte 7. A payload of 18 or more bytes
        /// has a little-endian address at offset 16, and a write has its data length at offset 18
        /// and its data from offset 19.
        /// </summary>
        public void Write(byte[] r)
        {
            var type = (MessageType)r[5];
            Requests.Add(type);
            var p = r.AsSpan(7, r[4] - 2);
            int address = p.Length >= 18 ? BinaryPrimitives.ReadUInt16LittleEndian(p[16..]) : 0;
            // A read answers a zero byte followed by up to 16 memory bytes from the address; a
            // write stores its data and answers a single zero.
            byte[] payload = type switch
            {
                MessageType.REQ_READ_DATA => Memory.Skip(address).Take(16).Prepend((byte)0).ToArray(),
                MessageType.REQ_WRITE_DATA => Store(address, p.Slice(19, p[18]).ToArray()),
                _ => [],
            };
            // The answer echoes the type with the high bit set and the id plus IdShift; when Error
            // is set, every answer becomes RE_ERROR carrying that code.
            byte answerType = Error is null ? (byte)((byte)type | 0x80) : (byte)MessageType.RE_ERROR;
            if (Error is byte code) payload = [code];
            _answer = new byte[64];
            new byte[] { 1, (byte)'M', (byte)'S', (byte)'T', (byte)(2 + payload.Length), answerType, (byte)(r[6] + IdShift) }.CopyTo(_answer, 0);
            payload.CopyTo(_answer, 7);
        }

        byte[] Store(int address, byte[] data) { data.CopyTo(Memory, address); return [0]; }
        public int Read(byte[] buffer) { _answer.CopyTo(buffer, 0); return _answer.Length; }
        public Task WriteAsync(byte[] buffer, CancellationToken ct) { Write(buffer); return Task.CompletedTask; }
        public Task<int> ReadAsync(byte[] buffer, CancellationToken ct) => Task.FromResult(Read(buffer));
        public void Dispose() { }
    }

    static readonly byte[] Password = new byte[16];
    readonly Reader _reader = new();
    NFCParameterService Service => new(new NFCService(_reader));
    static NFCParameterValue Value(string code, long value) => new(new ParamREV1().Parameters.First(p => p.Code == code), value);

    [Fact]
    public async Task ReadsParamREV1ParametersInChunks()
    {
        // The value 1234 is stored as four little-endian bytes at offset 12 and must come back as
        // SVNrev; 0xFB and 0xF6 must read as the signed values -5 and -10.
        BinaryPrimitives.WriteUInt32LittleEndian(_reader.Memory.AsSpan(12), 1234);
        _reader.Memory[17] = 0xFB;
        _reader.Memory[101] = 0xF6;

        var values = await Service.ReadParametersAsync(new ParamREV1(), Password);

        Assert.Equal(new ParamREV1().Parameters.Count, values.Count);
        Assert.Equal(1234, values.Single(v => v.Parameter.Name == "SVNrev").Value);
        Assert.Equal(-5, values.Single(v => v.Parameter.Code == "AF").Value);
        Assert.Equal(-10, values.Single(v => v.Parameter.Code == "Ci").Value);
        // One hello, then the parameters read in six chunks.
        Assert.Equal([MessageType.REQ_HELLO, .. Enumerable.Repeat(MessageType.REQ_READ_DATA, 6)], _reader.Requests);
    }

    [Fact]
    public async Task WritesOneParameter()
    {
        await Service.WriteParametersAsync(new ParamREV1(), [Value("Ci", -20)], Password, Password);

        // 0xEC is -20 as a signed byte, and memory starts zeroed, so exactly one non-zero byte
        // shows that nothing else was written.
        Assert.Equal(0xEC, _reader.Memory[101]);
        Assert.Equal(1, _reader.Memory.Count(b => b != 0));
        Assert.Equal([MessageType.REQ_HELLO, MessageType.REQ_WRITE_DATA], _reader.Requests);
    }

    [Fact]
    public async Task ReadOnlyParameterIsRefused()
    {
        var value = new NFCParameterValue(new ParamREV1().Parameters.First(p => p.IsReadOnly), 1);

        await Assert.ThrowsAsync<ReadOnlyParameterException>(() => Service.WriteParametersAsync(new ParamREV1(), [value], Password, Password));
        // No request at all: the read-only check comes before the hello.
        Assert.Empty(_reader.Requests);
    }

    [Fact]
    public async Task OutOfRangeValueIsRefused()
    {
        // The value 11 must lie outside the range of Ci, and the write must fail before any
        // request is sent.
        await Assert.ThrowsAsync<ParameterOutOfRangeException>(() => Service.WriteParametersAsync(new ParamREV1(), [Value("Ci", 11)], Password, Password));
        Assert.Empty(_reader.Requests);
    }

    [Fact]
    public async Task ErrorAnswerFailsTheRead()
    {
        // Every answer, the hello included, becomes RE_ERROR with code 3.
        _reader.Error = 3;

        await Assert.ThrowsAsync<IOException>(() => Service.ReadParametersAsync(new ParamREV1(), Password));
    }

    [Fact]
    public async Task AnswerWithAnotherMessageIdIsRejected()
    {
        // The echoed ids are off by one, so no answer matches its request.
        _reader.IdShift = 1;

        await Assert.ThrowsAsync<InvalidDataException>(() => Service.ReadParametersAsync(new ParamREV1(), Password));
    }
}
