namespace NORNEZO.NFC.Model
{
    /// <summary>Memory map of the parameters kept in an NFC tag.</summary>
    public interface INFCParameterSet
    {
        IReadOnlyList<NFCParameterDefinition> Parameters { get; }
    }
}
