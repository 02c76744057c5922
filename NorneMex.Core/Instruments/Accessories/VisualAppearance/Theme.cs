namespace NorneMex.Core.Instruments.Accessories.VisualAppearance
{
    /// <summary>
    /// The visual theme of the program; kept in the GlobalEnvironment and handed to the instruments when it changes.
    /// </summary>
    public class Theme
    {
    }
}
