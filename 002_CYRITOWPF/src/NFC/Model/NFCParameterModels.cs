/*
 * Describes one parameter stored in tag memory and pairs it with a value being read or edited. The
 * range, increment, display format and options fall back to defaults when not given, so a
 * definition needs only its offset, size and type to be usable.
 */
using NORNEZO.Localization;
using NORNEZO.Parameter;

namespace NORNEZO.NFC.Model
{
    public class NFCParameterDefinition
    {
        private long? _minimum;
        private long? _maximum;
        private readonly decimal? _increment;
        private readonly string? _stringFormat;
        private readonly IReadOnlyList<ParameterOption>? _options;

        public ushort Offset { get; init; }
        public byte Size { get; init; }
        public NFCParameterType Type { get; init; }
        public string Name { get; init; }
        public string Code { get; init; }
        public string Description { get; init; }
        public long Minimum
        {
            // Without an explicit minimum, the range follows the byte size: Signed with Size 2
            // gives -(1 << 15) = -32768, Unsigned gives 0, and any other type throws
            // NotSupportedException.
            get => _minimum ?? Type switch
            {
                NFCParameterType.Signed => -(1L << ((Size * 8) - 1)),
                NFCParameterType.Unsigned => 0,
                _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterTypeFormat", Type)),
            };
            set => _minimum = value;
        }
        public long Maximum
        {
            // Signed with Size 2 gives 32767; Unsigned with Size 1 gives (1 << 8) - 1 = 255, and
            // Unsigned with Size 4 gives 4294967295.
            get => _maximum ?? Type switch
            {
                NFCParameterType.Signed => (1L << ((Size * 8) - 1)) - 1,
                NFCParameterType.Unsigned => (1L << (Size * 8)) - 1,
                _ => throw new NotSupportedException(LocalizationService.Format("Nfc_UnsupportedParameterTypeFormat", Type)),
            };
            set => _maximum = value;
        }
        public long DefaultValue { get; init; }
        public bool IsReadOnly { get; init; }
        /// <summary>
        /// Defaults are a step of 1, the format "F0" (no decimals) and an empty option list, which
        /// makes HasOptions false.
        /// </summary>
        public decimal Increment
        {
            get => _increment ?? decimal.One;
            init => _increment = value;
        }
        public string StringFormat
        {
            get => _stringFormat ?? "F0";
            init => _stringFormat = value;
        }
        public IReadOnlyList<ParameterOption> Options
        {
            get => _options ?? [];
            init => _options = value;
        }
        public bool HasOptions => Options.Count > 0;
    }

    public sealed class NFCParameterValue
    {
        public NFCParameterDefinition Parameter { get; }
        public long Value { get; set; }

        public NFCParameterValue(NFCParameterDefinition parameter, long value = 0)
        {
            Parameter = parameter;
            Value = value;
        }
    }
}
