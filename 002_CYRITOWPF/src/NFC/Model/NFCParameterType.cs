/*
 * Two parameter value kinds: Unsigned is 0 and Signed is 1.
 */
namespace NORNEZO.NFC.Model
{
    public enum NFCParameterType
    {
        Unsigned,
        Signed,
    }
}
