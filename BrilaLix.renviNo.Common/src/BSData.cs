namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product's data object. The installer makes one and no caller reads it.
    /// </summary>
    public class BSData
    {
    }
}
