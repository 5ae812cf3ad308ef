namespace UIControls.Properties
{
    /// <summary>
    /// The project's strongly-typed resource class, which several files alias as ResID. Every
    /// text and image of 009 is read through ApplicationDefinition (resources.dll), so it has no
    /// entries.
    /// </summary>
    internal class Resources
    {
    }
}
