namespace ElroRia
{
    // The part of the add-in class that Visual Studio's VSTO designer generates: the host base,
    // the hookup of Startup and Shutdown, and Globals.
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            InternalStartup();
        }
    }

    internal static partial class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
