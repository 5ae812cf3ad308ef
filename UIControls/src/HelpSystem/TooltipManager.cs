namespace UIControls.HelpSystem
{
    /// <summary>
    /// OnScreenHelpManager holds one of these for the process. The tooltips themselves are timed
    /// and shown by CustomTooltipManager, so this keeps no state of its own.
    /// </summary>
    public class TooltipManager
    {
    }
}
