// Stand-in of Excel/Office for running the ElroRia add-in off Windows: the little of VSTO that ThisAddIn needs.
using System;

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// Base of <c>partial class ThisAddIn</c>. The host plays the VSTO runtime, in this order:
    /// <code>
    /// var addIn = new ThisAddIn { Application = app };   // app: new Microsoft.Office.Interop.Excel.Application()
    /// object ribbon = addIn.GetRibbon();                  // VSTO asks for the ribbon before Startup
    /// addIn.OnStartup();                                  // raises Startup
    /// ...
    /// addIn.OnShutdown();                                 // raises Shutdown
    /// </code>
    /// </summary>
    public abstract class AddInBase
    {
        private object _ribbon;
        private bool _ribbonAsked;

        public Microsoft.Office.Interop.Excel.Application Application { get; set; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        public void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>Overridden by ThisAddIn to return its ribbon (an IRibbonExtensibility); null means no ribbon.</summary>
        protected virtual object CreateRibbonExtensibilityObject() => null;

        /// <summary>The ribbon object, created on the first call, as VSTO does once per session.</summary>
        public object GetRibbon()
        {
            if (!_ribbonAsked) { _ribbon = CreateRibbonExtensibilityObject(); _ribbonAsked = true; }
            return _ribbon;
        }
    }
}

// The add-in imports these two namespaces without using anything from them; a type must exist for the imports to compile.
namespace Microsoft.Office.Tools.Excel { internal static class NamespaceMarker { } }
namespace Microsoft.Office.Tools.Ribbon { internal static class NamespaceMarker { } }
