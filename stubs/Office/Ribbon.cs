// Stand-in of Excel/Office for running the ElroRia add-in off Windows: the Office ribbon interfaces the add-in uses.
namespace Microsoft.Office.Core
{
    /// <summary>Implemented by the add-in's ribbon; Office asks it for the ribbon XML.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>Handed to the ribbon's onLoad callback; a host implements it to see invalidations.</summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    /// <summary>The control passed to ribbon callbacks; a host implements it to click buttons.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
    }
}
