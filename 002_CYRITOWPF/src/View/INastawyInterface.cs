namespace NORNEZO.View
{
    /// <summary>
    /// Marks a parameter view (<see cref="NastawyControl"/>).
    /// </summary>
    public interface INastawyInterface
    {
    }
}
