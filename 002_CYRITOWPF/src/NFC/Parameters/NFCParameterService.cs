/*
 * Reads and writes a parameter set on an NFC tag through INFCServiceAsync, with ParameterCodec
 * converting between raw bytes and integer values. Reading fetches the smallest memory range that
 * covers every parameter in one call, then decodes each parameter from it. Writing first validates
 * and encodes every value, and only then sends a hello followed by one memory write per value, in
 * list order. Failures surface as ParameterOutOfRangeException or ReadOnlyParameterException,
 * whose messages are localized.
 */
using NORNEZO.Localization;
using NORNEZO.NFC.Interfaces;
using NORNEZO.NFC.Model;

namespace NORNEZO.NFC.Parameters
{
    public sealed class NFCParameterService
    {
        private readonly INFCServiceAsync _nfcService;

        public NFCParameterService(INFCServiceAsync nfcService) => _nfcService = nfcService;

        public async Task<List<NFCParameterValue>> ReadParametersAsync(
            INFCParameterSet parameterSet,
            byte[] readPassword,
            CancellationToken ct = default)
        {
            await _nfcService.HelloAsync();

            // Example: parameters at offset 10 size 2 and offset 20 size 4 give base 10 and length
            // 14, covering bytes 10-23.
            var (baseAddress, length) = GetMemoryRange(parameterSet);
            var memory = await _nfcService.ReadMemoryAsync(readPassword, baseAddress, length, ct);

            return parameterSet.Parameters
                .Select(p => new NFCParameterValue(p, ParameterCodec.Decode(p, memory, baseAddress)))
                .ToList();
        }

        public async Task WriteParametersAsync(
            INFCParameterSet parameterSet,
            List<NFCParameterValue> values,
            byte[] readPassword,
            byte[] writePassword,
            CancellationToken ct = default)
        {
            // Every value is checked and encoded before the device is contacted, so one invalid
            // value anywhere in the list means nothing is written.
            var writes = new List<(ushort address, byte[] data)>();
            foreach (var value in values)
            {
                Validate(value);
                // Two half-open ranges overlap when each starts before the other ends. For
                // example, a read-only parameter at offset 4 size 2 blocks a value at offset 5
                // size 1, since 4 < 6 and 5 < 6.
                var readOnly = parameterSet.Parameters.FirstOrDefault(p =>
                    p.IsReadOnly &&
                    p.Offset < value.Parameter.Offset + value.Parameter.Size &&
                    value.Parameter.Offset < p.Offset + p.Size);
                if (readOnly is not null) throw new ReadOnlyParameterException(readOnly);

                var bytes = new byte[value.Parameter.Size];
                // Passing the parameter's own offset as the base makes Encode write at index 0 of
                // the parameter-sized buffer.
                ParameterCodec.Encode(value.Parameter, value.Value, bytes, value.Parameter.Offset);
                writes.Add((value.Parameter.Offset, bytes));
            }

            // An empty list returns without contacting the reader.
            if (writes.Count == 0) return;
            await _nfcService.HelloAsync(ct);
            // Writes go out one at a time; if one fails, the earlier writes have already reached
            // the tag.
            foreach (var (address, data) in writes)
            {
                await _nfcService.WriteMemoryAsync(writePassword, address, data, ct);
            }
        }

        private static (ushort BaseAddress, int Length) GetMemoryRange(INFCParameterSet parameterSet)
        {
            // An empty parameter set makes Min throw InvalidOperationException.
            var min = parameterSet.Parameters.Min(p => p.Offset);
            var end = parameterSet.Parameters.Max(p => p.Offset + p.Size);
            return (min, end - min);
        }

        private static void Validate(NFCParameterValue value)
        {
            if (value.Parameter.IsReadOnly) throw new ReadOnlyParameterException(value.Parameter);
            // Both bounds are inclusive and come from the definition's explicit or size-derived
            // Minimum and Maximum.
            if (value.Value < value.Parameter.Minimum || value.Value > value.Parameter.Maximum)
                throw new ParameterOutOfRangeException(value.Parameter, value.Value);
        }
    }

    public static class ParameterCodec
    {
        public static long Decode(NFCParameterDefinition parameter, byte[] memory, ushort baseAddress)
        {
            // Offsets are relative to the start of the memory buffer, and sizes 1, 2 and 4 are
            // supported. Signed values are sign-extended into the long, and multi-byte values use
            // host byte order via BitConverter.
            var offset = parameter.Offset - baseAddress;
            var raw = memory.AsSpan(offset, parameter.Size);
            return parameter.Type switch
            {
                NFCParameterType.Signed => parameter.Size switch
                {
                    1 => unchecked((sbyte)raw[0]),
                    2 => BitConverter.ToInt16(raw),
                    4 => BitConverter.ToInt32(raw),
                    _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterSizeFormat", parameter.Size, parameter.Name)),
                },
                NFCParameterType.Unsigned => parameter.Size switch
                {
                    1 => raw[0],
                    2 => BitConverter.ToUInt16(raw),
                    4 => BitConverter.ToUInt32(raw),
                    _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterSizeFormat", parameter.Size, parameter.Name)),
                },
                _ => throw new NotSupportedException(LocalizationService.GetString("Nfc_UnsupportedParameterOperation")),
            };
        }

        public static void Encode(NFCParameterDefinition parameter, long value, byte[] memory, ushort baseAddress)
        {
            var offset = parameter.Offset - baseAddress;
            // The casts keep only the low bytes, so 300 stored as Unsigned size 1 becomes 44;
            // WriteParametersAsync range-checks values before encoding.
            byte[] bytes = parameter.Type switch
            {
                NFCParameterType.Signed => parameter.Size switch
                {
                    1 => [unchecked((byte)(sbyte)value)],
                    2 => BitConverter.GetBytes((short)value),
                    4 => BitConverter.GetBytes((int)value),
                    _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterSizeFormat", parameter.Size, parameter.Name)),
                },
                NFCParameterType.Unsigned => parameter.Size switch
                {
                    1 => [(byte)value],
                    2 => BitConverter.GetBytes((ushort)value),
                    4 => BitConverter.GetBytes((uint)value),
                    _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterSizeFormat", parameter.Size, parameter.Name)),
                },
                _ => throw new NotSupportedException(LocalizationService.GetString("Nfc_UnsupportedParameterOperation")),
            };
            bytes.CopyTo(memory, offset);
        }
    }

    public sealed class ParameterOutOfRangeException(NFCParameterDefinition parameter, long value)
        : Exception(LocalizationService.Format("Nfc_ParameterOutOfRangeFormat", value, parameter.Code, parameter.Minimum, parameter.Maximum))
    {
        public NFCParameterDefinition Parameter { get; } = parameter;
        public long Value { get; } = value;
    }

    /// <summary>
    /// The message names the parameter by its Code, or by its Name when the Code is empty.
    /// </summary>
    public sealed class ReadOnlyParameterException(NFCParameterDefinition parameter)
        : Exception(LocalizationService.Format("Nfc_ReadOnlyParameterFormat", string.IsNullOrEmpty(parameter.Code) ? parameter.Name : parameter.Code))
    {
        public NFCParameterDefinition Parameter { get; } = parameter;
    }
}
