// Plays Excel for running the ElroRia add-in off Windows: it makes the Excel stand-in of
// stubs/Office with a workbook, starts the add-in as the VSTO runtime does, and turns commands
// typed on standard input (one per line) into what a user does in Excel. Type `help` for them.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.Examples.ExcelHost
{
    public static class Program
    {
        /// <summary>
        /// The command list printed by help. Run's switch accepts exactly these word counts, so
        /// connect needs exactly five words after it.
        /// </summary>
        private const string Help =
@"  type <cell> <value...>   enter a value in the active sheet (type B3 hello)
  select <range>           select cells (select A2:A3)
  click <controlId>        press a ribbon control (click btnRefresh)
  connect <serverType> <server> <database> <user> <password>   as the Connect dialog does
                           (connect PostgreSql 127.0.0.1:5432 shop postgres secret)
  tables                   the tables the add-in offers
  sheet                    the active sheet: its loaded table, else its used cells
  sheets | activate <name> list the sheets | switch to one
  help | quit              this text | shut down (so does the end of input)";

        /// <summary>
        /// These are set once in Main and read by every command. _ribbon and _ribbonXml are
        /// assigned together at the end of LoadRibbon, so Click only needs to test _ribbon.
        /// </summary>
        private static Excel.Application _app;
        private static ThisAddIn _addIn;
        private static object _ribbon;        // null when the ribbon could not load
        private static XDocument _ribbonXml;

        public static int Main()
        {
            _app = new Excel.Application();
            // A workbook is added before anything else so that ActiveSheet, which Run reads for
            // every command, has a sheet.
            _app.Workbooks.Add();
            _addIn = new ThisAddIn { Application = _app };

            // VSTO asks for the ribbon before Startup.
            try { LoadRibbon(); }
            catch (Exception ex) when (IsMissingWpf(ex)) { Console.WriteLine("the ribbon and its windows are WPF and can't load here; ribbon clicks are unavailable"); }
            catch (Exception ex) { Console.WriteLine("the ribbon failed to load (" + Unwrap(ex).Message + "); ribbon clicks are unavailable"); }

            // Startup runs after the ribbon attempt, whether the ribbon loaded, failed or was
            // never offered.
            _addIn.OnStartup();
            ReportStartup();
            Console.WriteLine("Excel is ready; type help for the commands");

            while (true)
            {
                // The prompt is shown only to a person typing. Scripted input gets echoed lines
                // below instead.
                if (!Console.IsInputRedirected) Console.Write("> ");
                string line = Console.ReadLine()?.Trim();
                // Null means input has ended. It leaves the loop like quit, so OnShutdown still
                // runs.
                if (line == null) break;
                // Blank lines and lines starting with # are skipped before the echo, so comments
                // in a script never appear in the transcript.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);   // a script's commands show in the transcript
                if (line == "quit") break;
                // Runs of spaces count as one separator. Each command's exception is printed and
                // the loop carries on, so one bad line does not end the session. The line is never
                // empty here, so a[0] always exists.
                try { Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { Console.WriteLine("error: " + Unwrap(ex).Message); }
            }

            _addIn.OnShutdown();
            Console.WriteLine("add-in shut down");
            return 0;
        }

        private static void Run(string[] a)
        {
            var sheet = (Excel.Worksheet)_app.ActiveSheet;
            // The when guards check word counts. A known command with the wrong count falls
            // through to default, e.g. "select A1 B1" has three words.
            switch (a[0])
            {
                // The words after the cell are rejoined with single spaces. For example, "type B3
                // 12.5" stores the double 12.5, while "type B3 hello   world" stores "hello
                // world".
                case "type" when a.Length >= 3: sheet.Range[a[1]].Value2 = AsTyped(string.Join(" ", a.Skip(2))); break;
                case "select" when a.Length == 2: sheet.Range[a[1]].Select(); break;
                case "click" when a.Length == 2: Click(a[1]); break;
                case "connect" when a.Length == 6: Connect(a[1], a[2], a[3], a[4], a[5]); break;
                case "tables":
                    // Blocks the input loop until the add-in's async table query finishes. A
                    // failure surfaces as an exception for Main's catch.
                    var tables = ThisAddIn.Data.GetEntitiesAsync().GetAwaiter().GetResult();
                    Console.WriteLine(tables.Count + " table(s)");
                    foreach (var t in tables) Console.WriteLine("  " + t.SchemaName + "." + t.TableName);
                    break;
                case "sheet": PrintSheet(sheet); break;
                case "sheets":
                    foreach (Excel.Worksheet ws in _app.Worksheets)
                        Console.WriteLine((ws == sheet ? "* " : "  ") + ws.Name);
                    break;
                case "activate" when a.Length == 2: ((Excel.Worksheet)_app.Worksheets[a[1]]).Activate(); break;
                case "help": Console.WriteLine("commands, one per line:\n" + Help); break;
                default: Console.WriteLine("unknown command or wrong arguments; type help"); break;
            }
        }

        /// <summary>What Excel keeps for typed text: a number, TRUE/FALSE, else the text.</summary>
        private static object AsTyped(string text)
        {
            // Invariant culture with NumberStyles.Float: "1e3" becomes 1000, while "1,5" fails
            // because thousands separators are not allowed, so it stays text.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            // bool.TryParse ignores case, so "TRUE" or "false" become booleans, which PrintSheet
            // prints back as TRUE or FALSE.
            if (bool.TryParse(text, out bool b)) return b;
            return text;
        }

        private static void ReportStartup()
        {
            // Waits up to 60 seconds. On a timeout the lines below show whatever the checks have
            // set so far. A failed check task makes Wait throw an AggregateException, which Unwrap
            // opens.
            try { if (!_addIn.BackgroundChecks.Wait(TimeSpan.FromSeconds(60))) Console.WriteLine("the licence and version checks are still running"); }
            catch (Exception ex) { Console.WriteLine("the startup checks failed: " + Unwrap(ex).Message); }
            var s = ThisAddIn.State;
            Console.WriteLine($"licence: tier {s.Entitlements.Tier}, pro features {(s.Entitlements.HasProFeatures ? "on" : "off")}");
            Console.WriteLine("licence message: " + (s.LicenseMessage ?? "(none)"));
            Console.WriteLine($"version {ElroRia.Services.LicenseService.GetCurrentAppVersion()}: " + (s.UpdateAvailable
                ? $"update to {s.LatestVersion} available{(s.UpdateRequired ? " (required)" : "")}"
                : "no update available"));
        }

        /// <summary>What the Connect dialog does with its fields: fills State, then connects.</summary>
        private static void Connect(string serverType, string server, string database, string user, string password)
        {
            var s = ThisAddIn.State;
            s.ServerType = serverType;
            s.SqlServer = server;
            s.Database = database;
            // PostgreSql gives PASSWORD and Databricks gives PAT, both matched ignoring case only.
            // Any other type gives SQL.
            s.AuthMode = serverType.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase) ? "PASSWORD"
                       : serverType.Equals("Databricks", StringComparison.OrdinalIgnoreCase) ? "PAT" : "SQL";
            s.SqlUser = user;
            s.SqlPassword = password;
            s.EncryptMode = "Optional";
            try
            {
                // Blocks until the connect finishes. Either outcome prints IsConnected, so a
                // failure also shows the state it left.
                ThisAddIn.Auth.ConnectAsync().GetAwaiter().GetResult();
                Console.WriteLine($"connected: {s.IsConnected}, as {s.Upn}, engine {s.EngineEdition}");
            }
            catch (Exception ex) { Console.WriteLine($"connected: {s.IsConnected}; connect failed: {Unwrap(ex).Message}"); }
        }

        /// <summary>The loaded table (ListObject wbcList) if the sheet has one, else the used cells.</summary>
        private static void PrintSheet(Excel.Worksheet sheet)
        {
            // A table named wbcList is preferred. Without one, the sheet's used range is printed.
            var table = sheet.ListObjects.Cast<Excel.ListObject>().FirstOrDefault(t => t.Name == "wbcList");
            Excel.Range range = table?.Range ?? sheet.UsedRange;
            object v = range.Value2;
            // A Value2 of null means there is nothing to print.
            if (v == null) { Console.WriteLine($"sheet {sheet.Name}: empty"); return; }
            Console.WriteLine($"sheet {sheet.Name}: " + (table != null ? "table wbcList, " + table.ListRows.Count + " row(s)" : "used cells " + range.Address[false, false]));
            // A single cell's Value2 is a scalar, so it is wrapped in a 0-based 1×1 array. Reading
            // the lower bounds below lets both shapes index the same way.
            var cells = v as object[,] ?? new object[,] { { v } };   // Value2 of several cells is 1-based
            int r0 = cells.GetLowerBound(0), c0 = cells.GetLowerBound(1), rows = cells.GetLength(0), cols = cells.GetLength(1);
            // Booleans print as TRUE or FALSE, as in Excel. Other values use invariant culture,
            // and an empty cell prints as "".
            string Text(int i, int j) => cells[r0 + i, c0 + j] is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(cells[r0 + i, c0 + j], CultureInfo.InvariantCulture) ?? "";
            // Each column's width is its longest text. For example, a column holding "id" and
            // "1234" is padded to width 4.
            var width = Enumerable.Range(0, cols).Select(j => Enumerable.Range(0, rows).Max(i => Text(i, j).Length)).ToArray();
            for (int i = 0; i < rows; i++)
                Console.WriteLine("  | " + string.Join(" | ", Enumerable.Range(0, cols).Select(j => Text(i, j).PadRight(width[j]))) + " |");
        }

        // ---- the ribbon: only these methods touch it, so Main still runs where it can't load ----

        private static void LoadRibbon()
        {
            object ribbon = _addIn.GetRibbon();
            // A null ribbon leaves _ribbon unset, so ribbon clicks report that nothing is loaded.
            if (ribbon == null) return;
            // Asks for the ribbon XML with the Excel workbook ribbon ID and parses it to find
            // callbacks by name.
            var xml = XDocument.Parse(((IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Excel.Workbook"));
            string onLoad = (string)xml.Root.Attribute("onLoad");
            // The onLoad callback receives a RibbonUI that prints invalidations. If it throws, the
            // fields below stay null.
            if (onLoad != null) Call(ribbon, onLoad, new RibbonUI());
            _ribbon = ribbon;
            _ribbonXml = xml;
            Console.WriteLine("ribbon loaded");
        }

        /// <summary>Finds the control's onAction in the ribbon XML and calls it, as Office does on a click.</summary>
        private static void Click(string id)
        {
            if (_ribbon == null) { Console.WriteLine("the ribbon isn't loaded, so there is nothing to click"); return; }
            // Takes the first element anywhere in the XML whose id matches, whatever its kind.
            var control = _ribbonXml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id);
            string onAction = (string)control?.Attribute("onAction");
            if (onAction == null) { Console.WriteLine($"no ribbon control '{id}' with an onAction"); return; }

            var rc = new RibbonControl(id);
            object[] args = { rc };
            // A toggleButton's onAction takes the control and the new pressed state. The state is
            // the inverse of getPressed, and without getPressed the button counts as unpressed, so
            // the click passes true.
            if (control.Name.LocalName == "toggleButton")
            {
                string getPressed = (string)control.Attribute("getPressed");
                bool wasPressed = getPressed != null && (bool)Call(_ribbon, getPressed, rc);
                args = new object[] { rc, !wasPressed };
            }

            // An async void handler posts its continuations and any later exception to the
            // current context: HostContext runs them here until the handler is done.
            var context = new HostContext();
            // The previous context is restored in finally, so code running after the click does
            // not post to this HostContext.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // An async void handler calls OperationStarted on this context when it begins and
                // OperationCompleted when it ends. A synchronous handler calls neither, so
                // RunUntilIdle returns at once when nothing was posted.
                Call(_ribbon, onAction, args);
                if (!context.RunUntilIdle(TimeSpan.FromMinutes(2))) Console.WriteLine($"{id} is still running; going on");
            }
            catch (Exception ex) { Console.WriteLine($"{id} failed: {Unwrap(ex).Message}"); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>
        /// Looks up a public instance method by name and invokes it with the given arguments. An
        /// exception thrown inside arrives wrapped in a TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);

        private static bool IsMissingWpf(Exception ex)
        {
            // Walks the whole inner-exception chain, so a load failure wrapped in a reflection
            // exception is still recognised.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is TypeLoadException || e is FileNotFoundException) return true;
            return false;
        }

        private static Exception Unwrap(Exception ex)
        {
            // Peels wrappers only while an inner exception exists. For example, a
            // TargetInvocationException around an AggregateException around a SqlException yields
            // the SqlException.
            while ((ex is TargetInvocationException || ex is AggregateException || ex is TypeInitializationException) && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// The control object handed to ribbon callbacks. It carries only the clicked ID.
        /// </summary>
        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) => Id = id;
            public string Id { get; }
        }

        /// <summary>
        /// Passed to onLoad. Invalidations are printed so a transcript shows when the add-in asks
        /// to refresh the ribbon, and ActivateTab does nothing.
        /// </summary>
        private sealed class RibbonUI : IRibbonUI
        {
            public void Invalidate() => Console.WriteLine("(ribbon invalidated)");
            public void InvalidateControl(string controlId) => Console.WriteLine($"(ribbon control {controlId} invalidated)");
            public void ActivateTab(string controlId) { }
        }

        /// <summary>
        /// Excel's UI thread as an async click handler sees it: what the handler posts (its
        /// continuations, and an exception it throws late) runs on the host's main thread while
        /// the click lasts; an exception is printed instead of ending the host.
        /// </summary>
        private sealed class HostContext : SynchronizationContext
        {
            /// <summary>
            /// Work posted by the handler, in order. An entry of (null, null) is only a wake-up
            /// signal.
            /// </summary>
            private readonly BlockingCollection<(SendOrPostCallback Run, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
            /// <summary>
            /// The number of async void handlers that have started and not yet completed.
            /// </summary>
            private int _running;

            public override void OperationStarted() => Interlocked.Increment(ref _running);
            /// <summary>
            /// When the count reaches zero, an empty item is queued so that a TryTake waiting in
            /// RunUntilIdle wakes up and rechecks its loop condition.
            /// </summary>
            public override void OperationCompleted() { if (Interlocked.Decrement(ref _running) == 0) _queue.Add((null, null)); }
            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));
            /// <summary>
            /// Returning this makes every copy share one queue and one counter.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Runs posted work until no async handler is running; false when the time ran out first.</summary>
            public bool RunUntilIdle(TimeSpan timeout)
            {
                var until = DateTime.UtcNow + timeout;
                // For example, a handler awaits a query: _running is 1 and its continuation is
                // posted and run here. When it ends, the count drops to 0 and the wake-up item is
                // taken and skipped. The loop then ends and returns true.
                while (Volatile.Read(ref _running) > 0 || _queue.Count > 0)
                {
                    var left = until - DateTime.UtcNow;
                    // Stops when the deadline has passed or no item arrives in the time left. Any
                    // work still queued is left unrun.
                    if (left <= TimeSpan.Zero || !_queue.TryTake(out var work, left)) return false;
                    // An exception from posted work, such as a late throw from an async void
                    // handler, is printed instead of ending the host.
                    try { work.Run?.Invoke(work.State); }
                    catch (Exception ex) { Console.WriteLine("the ribbon action failed: " + Unwrap(ex).Message); }
                }
                return true;
            }
        }
    }
}
