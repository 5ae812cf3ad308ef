namespace UIControls.LayoutSystem
{
    /// <summary>
    /// Wizard/src/wizPage5_Style.cs imports this namespace but uses no type from it; this type
    /// only makes the namespace exist.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
