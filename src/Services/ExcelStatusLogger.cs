/*
 * Implements ILog for Excel: Status writes to Excel's status bar, and every other message type
 * opens a DetailsWindow owned by the Excel window. When a Ribbon exists, the window is opened on
 * its UI thread, with a direct call as fallback.
 */
#pragma warning disable CS8625
#pragma warning disable CS8618
#pragma warning disable CS8603
#pragma warning disable CS0592
#pragma warning disable CS8622
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using ElroRia.UI;

namespace ElroRia.Services;

public class ExcelStatusLogger : ILog
{
    private readonly Application _app;
    private readonly bool _verbose;

    public ExcelStatusLogger(Application app, bool verbose)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _verbose = verbose;
    }

    public void Status(string message)
    {
        try
        {
            // Any failure setting the status bar is ignored so logging never interrupts the
            // caller.
            _app.StatusBar = "WBC: " + message;
        }
        catch { }
    }

    public void Info(string title, string content)
    {
        ShowWindow(title, content);
    }

    public void Error(string title, string content)
    {
        ShowWindow(title, content);
    }

    public void ShowSql(string content)
    {
        ShowWindow("SQL Statement", content);
    }

    public void ShowMessages(IEnumerable<string> messages, string title = "Details")
    {
        // Entries are separated by a blank line; a null sequence shows an empty window.
        ShowWindow(title, string.Join(Environment.NewLine + Environment.NewLine, messages ?? Enumerable.Empty<string>()));
    }

    private static void ShowWindow(string title, string content)
    {
        var ribbon = Ribbon.Current;
        if (ribbon != null)
        {
            try
            {
                // Blocks until the window call finishes on the Ribbon's UI thread; any exception,
                // including one from the window itself, falls through to the direct call below.
                ribbon.InvokeOnUiThreadAsync(() => DetailsWindow.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application), title, content))
                      .GetAwaiter()
                      .GetResult();
                return;
            }
            catch
            {
                // fall through to direct call
            }
        }

        DetailsWindow.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application), title, content);
    }
}
