namespace NORNEZO.Parameter
{
    /// <summary>
    /// Shared parameter values of the service panel. <c>ServiceAccessForm</c> imports it with <c>using static</c>;
    /// no member is used yet.
    /// </summary>
    public static class NastawyVariables
    {
    }
}
