/*
 * Builds the add-in's Excel ribbon: it returns the ribbon XML, renders the button icons, answers
 * Office's get* callbacks from the shared ThisAddIn.State and ThisAddIn.Grid objects, and runs the
 * click handlers. Most data handlers follow one path: check for an active worksheet, sync the grid
 * to it, ask about pending edits, call SetBusy, await a service call, call SetIdle, then
 * invalidate the ribbon so the enabled and visible callbacks are queried again. SetBusy and
 * SetIdle share the loading-window and disabled-Excel-window fields. They and the dialog helpers
 * are marshalled to the UI thread that OnLoad captures. Until OnLoad has run, that marshalling is
 * off and the work runs on the caller's thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingRectangleF = System.Drawing.RectangleF;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingSize = System.Drawing.Size;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsDataFormats = System.Windows.Forms.DataFormats;
using WinFormsIDataObject = System.Windows.Forms.IDataObject;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.UI;
using DrawingBitmapWpf = System.Windows.Media.Imaging.BitmapSource;
using WpfUiElement = System.Windows.UIElement;

namespace ElroRia
{
    /// <summary>
    /// COM-visible so Office can call GetCustomUI and every callback named in the ribbon XML by its
    /// exact public method name. Renaming a public method breaks its XML binding without any
    /// compile error.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : IRibbonExtensibility
    {
        /// <summary>
        /// Set in OnLoad and null before that, which is why every use goes through ?. . Invalidate
        /// makes Office query every get* callback again, and InvalidateControl does this for a
        /// single control.
        /// </summary>
        private IRibbonUI _ribbon;
        /// <summary>
        /// Read by the getEnabled callbacks so most buttons are disabled while a loading window is
        /// up. Only SetBusy and SetIdle set it, and both run on the captured UI thread once OnLoad
        /// has run.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Non-null while a loading window is showing. A second SetBusy reuses it, so one SetIdle
        /// closes the window however many SetBusy calls came first.
        /// </summary>
        private LoadingWindow? _loadingWindow;
        /// <summary>
        /// The Excel window that SetBusy disabled, or IntPtr.Zero. SetIdle re-enables it only when
        /// _excelWindowWasEnabled says SetBusy was the one that disabled it.
        /// </summary>
        private IntPtr _excelWindowHandle = IntPtr.Zero;
        private bool _excelWindowWasEnabled;
        /// <summary>
        /// Stays -1 until OnLoad. While it is -1, SetBusy and SetIdle run on whatever thread calls
        /// them, and IsOnCapturedStaThread returns false.
        /// </summary>
        private int _staThreadId = -1;
        /// <summary>
        /// A fallback for PostToCapturedSta, used only when no dispatcher was captured.
        /// </summary>
        private SynchronizationContext? _staSyncContext;
        private Dispatcher? _staDispatcher;

        /// <summary>
        /// The most recently constructed instance. Static helpers such as ShowWorkbookMessage use
        /// it to reach the UI-thread marshalling, and fall back to calling inline when it is null.
        /// </summary>
        public static Ribbon? Current { get; private set; }

        // V2.0: Heading + secondary help screentips so an end-user picking an action from the
        // ribbon gets a clear explanation of what it does before clicking.
        private const string RibbonXml = @"
<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
  <ribbon>
    <tabs>
      <tab id='tabElroRia' label='ElroRia'>
        <group id='grpSession' label='Connection'>
          <button id='btnSettings' label='Connect to Database' size='large' getImage='GetImage'
                  onAction='BtnSettings_Click'
                  screentip='Connect to database'
                  supertip='Configure server, authentication and connect to your data.'/>
        </group>

        <group id='grpData' label='Data Operations' >
          <splitButton id='splitCommit' size='large'>
            <button id='btnSubmit' label='Commit Changes' getImage='GetImage'
                    onAction='BtnSubmit_Click' getEnabled='GetNeedsConnEnabled'
                    screentip='Commit current sheet'
                    supertip='Validate and write pending changes from the current sheet to the database.'/>
            <menu id='menuCommit' itemSize='normal'>
              <button id='btnSubmitCurrent' label='Commit Current Sheet' imageMso='FileSave'
                      onAction='BtnSubmitCurrent_Click' getEnabled='GetNeedsConnEnabled'
                      screentip='Commit current sheet only'
                      supertip='Validate and write pending changes from the current sheet only.'/>
              <button id='btnSubmitAll' label='Commit All Sheets' imageMso='FileSaveAll'
                      onAction='BtnSubmitAll_Click' getEnabled='GetNeedsConnEnabled'
                      screentip='Commit all sheets'
                      supertip='Validate and write pending changes from all ElroRia sheets in the workbook.'/>
            </menu>
          </splitButton>
          <button id='btnDelete' label='Mark Delete' size='large' getImage='GetImage'
                  onAction='BtnDelete_Click' getEnabled='GetNeedsConnEnabled'
                  screentip='Mark rows for delete'
                  supertip='Flag selected rows for deletion.'/>
          <button id='btnFilterWizard' label='Filter' size='large' getImage='GetImage'
                  onAction='BtnFilter_Click' getEnabled='GetNeedsConnEnabled'
                  screentip='Build Filters'
                  supertip='Build and apply advanced filters to the current table.'/>
          <button id='btnClearFilter' label='Clear Filter' size='large' getImage='GetImage'
                  onAction='BtnClearFilter_Click' getEnabled='GetNeedsConnEnabled' getVisible='GetClearFilterVisible'
                  screentip='Clear current filter'
                  supertip='Remove active filter and reload data.'/>
          <toggleButton id='btnDefaultFilter' label='Default filter' size='large' getImage='GetImage'
                  onAction='BtnDefaultFilter_Click' getEnabled='GetNeedsConnEnabled'
                  getVisible='GetDefaultFilterVisible' getPressed='GetDefaultFilterPressed'
                  screentip='Apply the table&apos;s default filter'
                  supertip='This table has a default filter configured. Switch it off to load every row for the rest of this session.'/>
          <button id='btnValidate' label='Validate' size='large' getImage='GetImage'
                  onAction='BtnValidate_Click' getEnabled='GetNeedsConnEnabled'
                  screentip='Validate changes'
                  supertip='Check for common issues before submit.'/>
        </group>

        <group id='grpTables' label='Tables'>
          <button id='btnPick' label='Pick Table' size='large' getImage='GetImage'
                  onAction='BtnPickTable_Click' getEnabled='GetNeedsConnEnabled'
                  screentip='Choose a table'
                  supertip='Browse entities and load data into Excel.'/>
          <button id='btnConfigureTable' label='Configure Table' size='large' getImage='GetImage'
                  onAction='BtnConfigureTable_Click' getEnabled='GetConfigureEnabled'
                  screentip='Configure table metadata'
                  supertip='Set extended properties for tables and columns (V2.0 feature).'/>
          <button id='btnManageAccess' label='Manage Access' size='large' getImage='GetImage'
                  onAction='BtnManageAccess_Click' getEnabled='GetManageAccessEnabled'
                  screentip='Manage database access'
                  supertip='Manage Configurator and User roles for the current database.'/>
        </group>

        <group id='grpRefresh' label='Refresh' >
          <button id='btnRefresh' label='Refresh' size='large' getImage='GetImage'
                  onAction='BtnRefresh_Click' getEnabled='GetNeedsConnEnabled'
                  screentip='Refresh data'
                  supertip='Reload the current entity.'/>
        </group>

        <group id='grpContact' label='Support'>
          <button id='btnShareIdea' label='Share an Idea' size='large' getImage='GetImage'
                  onAction='BtnShareIdea_Click'
                  screentip='Share an Idea'
                  supertip='Got an idea to make ElroRia better? We read every one.'/>
          <button id='btnPremiumWorkflow' label='Get In Contact' size='large' getImage='GetImage'
                  onAction='BtnPremiumWorkflow_Click'
                  screentip='Contact us'
                  supertip='Get In Contact!'/>
        </group>

        <group id='grpUpgrade' label='ElroRia Pro'>
          <button id='btnUpgradePro' label='Upgrade to Pro' size='large' getImage='GetImage'
                  getVisible='GetUpgradeVisible'
                  onAction='BtnUpgradePro_Click'
                  screentip='Upgrade to ElroRia Pro'
                  supertip='Role-based access, validation authoring, and your own branding for everyone in your company.'/>
        </group>

        <!-- getVisible sits on the group so the whole frame disappears when up to date,
             rather than leaving an empty labelled group behind. -->
        <group id='grpUpdate' label='Update' getVisible='GetUpdateVisible'>
          <button id='btnUpdateAvailable' size='large' getImage='GetImage'
                  getLabel='GetUpdateLabel' getScreentip='GetUpdateScreentip'
                  onAction='BtnUpdateAvailable_Click'
                  supertip='Opens tabledesk.example so you can download the latest version.'/>
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";

        /// <summary>
        /// Disabling Excel's top-level window blocks input to the workbook while the loading window
        /// is shown over it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        // Shows the loading window over Excel and disables the Excel window while work runs.
        internal void SetBusy(string message)
        {
            // When called off the captured thread, the call is re-posted and returns at once. The
            // caller does not wait, so the window appears once the UI thread processes the post.
            if (_staThreadId != -1 && !IsOnCapturedStaThread())
            {
                PostToCapturedSta(() => SetBusy(message));
                return;
            }

            // The flag is set and the ribbon invalidated before the window is built, so the
            // buttons turn grey even if building the window fails in the catch below.
            _isBusy = true;
            _ribbon?.Invalidate();

            try
            {
                // Setting the cursor is a COM call. Any failure is ignored so that the loading
                // window still appears.
                Globals.ThisAddIn.Application.Cursor = Excel.XlMousePointer.xlWait;
            }
            catch
            {
            }

            try
            {
                // A null Application or a zero Hwnd yields IntPtr.Zero. In that case no owner is
                // set and no window is disabled.
                IntPtr excelHwnd = new IntPtr(Globals.ThisAddIn?.Application?.Hwnd ?? 0);
                // A nested SetBusy only changes the text and position. The handle and enabled flag
                // from the first call stay in place, so SetIdle restores what that first call
                // changed.
                if (_loadingWindow != null)
                {
                    _loadingWindow.SetMessage(message);
                    _loadingWindow.PositionOverExcel(excelHwnd);
                    return;
                }

                _excelWindowHandle = excelHwnd;
                if (excelHwnd != IntPtr.Zero)
                {
                    try
                    {
                        // The prior state is recorded first. If Excel was already disabled, for
                        // example by another modal window, SetIdle will leave it disabled rather
                        // than enable it.
                        _excelWindowWasEnabled = IsWindowEnabled(excelHwnd);
                        if (_excelWindowWasEnabled)
                            EnableWindow(excelHwnd, false);
                    }
                    catch
                    {
                        // When the check fails, the window counts as not disabled by this code, so
                        // SetIdle will not enable it.
                        _excelWindowWasEnabled = false;
                    }
                }

                // Making Excel the owner keeps the loading window above Excel and ties it to
                // Excel's window.
                _loadingWindow = new LoadingWindow(message);
                if (excelHwnd != IntPtr.Zero)
                    new WindowInteropHelper(_loadingWindow).Owner = excelHwnd;
                _loadingWindow.PositionOverExcel(excelHwnd);
                _loadingWindow.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Changes the text of a loading window that is already showing and mirrors it to the
        /// status bar. Unlike SetBusy, it does no thread marshalling and creates no window.
        /// </summary>
        public void SetBusyMessage(string message)
        {
            try
            {
                _loadingWindow?.SetMessage(message);
            }
            catch
            {
            }

            try
            {
                // SetIdle clears this text by setting StatusBar to false.
                Globals.ThisAddIn.Application.StatusBar = "MD: " + message;
            }
            catch
            {
            }
        }

        internal void SetIdle()
        {
            // Uses the same marshalling rule as SetBusy: before OnLoad it runs inline, and from
            // any other thread it is posted and returns immediately.
            if (_staThreadId != -1 && !IsOnCapturedStaThread())
            {
                PostToCapturedSta(() => SetIdle());
                return;
            }

            // The field and flag are cleared before the close. A later SetBusy then sees no window
            // and builds a new one, rather than reusing the one being closed.
            LoadingWindow? window = _loadingWindow;
            _loadingWindow = null;
            _isBusy = false;
            if (window != null)
                CloseLoadingWindow(window);

            // Excel is re-enabled only when SetBusy disabled it. The finally block resets both
            // fields, so a repeated SetIdle leaves the window state alone.
            if (_excelWindowHandle != IntPtr.Zero)
            {
                try
                {
                    if (_excelWindowWasEnabled)
                        EnableWindow(_excelWindowHandle, true);
                }
                catch
                {
                }
                finally
                {
                    _excelWindowHandle = IntPtr.Zero;
                    _excelWindowWasEnabled = false;
                }
            }

            try
            {
                Globals.ThisAddIn.Application.Cursor = Excel.XlMousePointer.xlDefault;
            }
            catch
            {
            }

            try
            {
                // Setting Excel's StatusBar to false returns the status bar to Excel's own text,
                // removing the message set in SetBusyMessage.
                Globals.ThisAddIn.Application.StatusBar = false;
            }
            catch
            {
            }

            try
            {
                // Office re-queries the getEnabled callbacks now that _isBusy is false.
                _ribbon?.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Close has to run on the window's own dispatcher. From another thread it is invoked there
        /// synchronously, so the caller waits for the close. Every error is swallowed.
        /// </summary>
        private static void CloseLoadingWindow(LoadingWindow window)
        {
            if (window == null)
                return;

            if (!window.Dispatcher.CheckAccess())
            {
                try
                {
                    window.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            window.Close();
                        }
                        catch
                        {
                        }
                    });
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    window.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Office creates this object and Current points to it from then on. Static helpers depend
        /// on that.
        /// </summary>
        public Ribbon()
        {
            Current = this;
        }

        /// <summary>
        /// The same XML is returned whatever ribbon ID Office asks about.
        /// </summary>
        public string GetCustomUI(string ribbonID) => RibbonXml;

        /// <summary>
        /// The ribbon XML's onLoad callback, on Excel's UI thread: keeps the ribbon, captures the
        /// thread that dialogs and Excel calls are marshalled to, and follows workbook switches.
        /// </summary>
        public void OnLoad(IRibbonUI ribbonUI)
        {
            _ribbon = ribbonUI;
            _staThreadId = Thread.CurrentThread.ManagedThreadId;
            // Current may be null here, in which case only the dispatcher captured next is used
            // for posting.
            _staSyncContext = SynchronizationContext.Current;
            // Dispatcher.CurrentDispatcher returns this thread's dispatcher, creating one if none
            // exists. This means a dispatcher is always captured, and it takes precedence in
            // PostToCapturedSta.
            _staDispatcher = Dispatcher.CurrentDispatcher;

            var app = Globals.ThisAddIn?.Application;
            // With no Application available, no workbook events are hooked. The ribbon then
            // refreshes only when code invalidates it explicitly.
            if (app == null) return;
            // Each of these four events just invalidates the ribbon, so GetNeedsConnEnabled checks
            // again for an active worksheet after a workbook switch.
            app.WorkbookActivate += OnWorkbookActivated;
            app.WorkbookOpen += OnWorkbookOpened;
            app.NewWorkbook += OnNewWorkbook;
            app.WorkbookDeactivate += OnWorkbookDeactivated;
        }

        /// <summary>
        /// Returns false when no workbook is open, when the active sheet is not a Worksheet (a
        /// chart sheet, for example), or when any COM call throws.
        /// </summary>
        private static bool HasActiveWorksheet()
        {
            try
            {
                return Globals.ThisAddIn?.Application?.ActiveWorkbook != null
                    && Globals.ThisAddIn.Application.ActiveSheet is Excel.Worksheet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used by the click handlers as a guard. It shows a message and returns false, and the
        /// handler then stops.
        /// </summary>
        private static bool EnsureActiveWorksheet()
        {
            if (HasActiveWorksheet())
                return true;

            ShowWorkbookMessage("Open a workbook and select a worksheet first.");
            return false;
        }

        /// <summary>
        /// On the captured thread the action runs synchronously, and its exception comes back as a
        /// faulted task. Elsewhere the action is posted, and the task completes when the UI thread
        /// has run it. A null action gives a completed task.
        /// </summary>
        internal Task InvokeOnUiThreadAsync(Action action)
        {
            if (action == null)
                return Task.CompletedTask;

            if (IsOnCapturedStaThread())
            {
                try
                {
                    action();
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    return Task.FromException(ex);
                }
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult on the UI thread. Before OnLoad, PostToCapturedSta throws, and that
            // exception reaches the caller directly rather than as a faulted task.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostToCapturedSta(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Follows the same rules as the Action overload. A null func gives default(T), so a
        /// bool-returning dialog call counts as false.
        /// </summary>
        internal Task<T> InvokeOnUiThreadAsync<T>(Func<T> func)
        {
            if (func == null)
                return Task.FromResult(default(T)!);

            if (IsOnCapturedStaThread())
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostToCapturedSta(() =>
            {
                try
                {
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        private bool IsOnCapturedStaThread()
        {
            // All four conditions must hold: OnLoad has run, the thread IDs match, the thread is
            // STA, and the captured dispatcher (if any) belongs to this thread.
            return _staThreadId != -1
                && Thread.CurrentThread.ManagedThreadId == _staThreadId
                && Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
                && (_staDispatcher == null || _staDispatcher.CheckAccess());
        }

        /// <summary>
        /// A fire-and-forget post to the dispatcher, or failing that to the synchronization
        /// context. Exceptions raised by the action surface on the UI thread, which is why
        /// InvokeOnUiThreadAsync catches them inside the posted delegate.
        /// </summary>
        private void PostToCapturedSta(Action action)
        {
            if (_staDispatcher != null)
            {
                _staDispatcher.BeginInvoke(action);
                return;
            }

            if (_staSyncContext != null)
            {
                _staSyncContext.Post(_ => action(), null);
                return;
            }

            throw new InvalidOperationException("ElroRia UI thread is not available yet. Please try again after Excel has finished loading the add-in.");
        }

        /// <summary>
        /// Blocks the calling thread with GetResult until the dialog is closed. The owner window is
        /// looked up on the caller's thread before the dialog is marshalled to the UI thread.
        /// </summary>
        private static void ShowWorkbookMessage(string message, string title = "ElroRia", string buttonText = "OK")
        {
            WinFormsIWin32Window owner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
            Action show = () => ConfirmationDialogWindow.ShowMessage(owner, title, message, buttonText);
            var ribbon = Current;
            if (ribbon != null)
                ribbon.InvokeOnUiThreadAsync(show).GetAwaiter().GetResult();
            else
                show();
        }

        /// <summary>
        /// Has the same blocking and marshalling behaviour as ShowWorkbookMessage, and returns the
        /// button choice from the dialog.
        /// </summary>
        internal static bool ShowWorkbookConfirm(string title, string message, string confirmText = "OK", string cancelText = "Cancel")
        {
            WinFormsIWin32Window owner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
            Func<bool> show = () => ConfirmationDialogWindow.Show(owner, title, message, confirmText, cancelText);
            var ribbon = Current;
            if (ribbon != null)
                return ribbon.InvokeOnUiThreadAsync(show).GetAwaiter().GetResult();
            return show();
        }

        /// <summary>
        /// Maps each control ID to an embedded PNG. Two pairs of buttons share an icon. An unknown
        /// ID, a missing resource or any failure returns null, and Office then shows the control
        /// without a custom image.
        /// </summary>
        public stdole.IPictureDisp GetImage(IRibbonControl control)
        {
            try
            {
                string iconName = control.Id switch
                {
                    "btnSettings" => "Connect_To_Database.png",
                    "btnSubmit" => "Commit_Changes.png",
                    "btnDelete" => "Mark_Delete.png",
                    "btnPick" => "Pick_Table.png",
                    "btnFilterWizard" => "Filter.png",
                    "btnClearFilter" => "Filter_Delete.png",
                    "btnDefaultFilter" => "Filter.png",
                    "btnRefresh" => "Refresh.png",
                    "btnValidate" => "Validate.png",
                    "btnConfigureTable" => "Configure_Table.png",
                    "btnManageAccess" => "Manage_Access.png",
                    "btnShareIdea" => "Share_Idea.png",
                    "btnPremiumWorkflow" => "Get_In_Contact.png",
                    "btnUpgradePro" => "Upgrade_Pro.png",
                    "btnUpdateAvailable" => "Upgrade_Pro.png",
                    _ => null
                };

                if (string.IsNullOrEmpty(iconName))
                    return null;

                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource must be embedded under exactly this dotted name, or the stream
                // comes back null.
                string resourceName = $"ElroRia.ExcelUI.Icons.{iconName}";
                using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                    return null;

                // Both bitmaps are disposed after conversion. ImageToIPictureDisp copies the image
                // into its own bitmap and GDI handle before that happens.
                using var sourceImage = new DrawingBitmap(stream);
                using var renderedImage = RenderForLargeButton(sourceImage);
                return ImageToIPictureDisp(renderedImage);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DrawingBitmap RenderForLargeButton(DrawingImage source)
        {
            // Provide the bitmap at native DPI pixels. At 100% this is the normal
            // ribbon image size; on 120/144 DPI displays it is larger and visibly
            // fits the scaled button, matching other large Excel add-ins.
            int outputPx = ScaleToDpi(32);
            // A 32-bit ARGB canvas keeps the area around a non-square icon transparent.
            var output = new DrawingBitmap(outputPx, outputPx, PixelFormat.Format32bppArgb);
            output.SetResolution(96f, 96f);

            using (DrawingGraphics graphics = DrawingGraphics.FromImage(output))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // Scales uniformly and centres the result. For example, a 64x48 source on a
                // 32-pixel canvas gives scale min(0.5, 0.667) = 0.5, a 32x24 image, and a
                // destination of (0, 4, 32, 24).
                float scale = Math.Min((float)outputPx / source.Width, (float)outputPx / source.Height);
                float scaledWidth = source.Width * scale;
                float scaledHeight = source.Height * scale;
                DrawingRectangle destination = DrawingRectangle.Round(new DrawingRectangleF(
                    (outputPx - scaledWidth) / 2f,
                    (outputPx - scaledHeight) / 2f,
                    scaledWidth,
                    scaledHeight));

                // Map the full source pixel range explicitly; WrapMode.TileFlipXY keeps
                // edge pixels from blending with the transparent area outside the image.
                using var attributes = new System.Drawing.Imaging.ImageAttributes();
                attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                // The source rectangle is the full source in pixels, so the whole image is drawn
                // into the rounded destination whatever the source's own DPI.
                graphics.DrawImage(source,
                    destination,
                    0, 0, source.Width, source.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            return output;
        }

        private static int ScaleToDpi(int logicalPixels)
        {
            // Scale the logical size to the screen DPI, never going below the logical size.
            using (DrawingGraphics graphics = DrawingGraphics.FromHwnd(IntPtr.Zero))
            {
                float dpi = graphics.DpiX;
                // For example, 120 DPI gives round(32 × 1.25) = 40 and 144 DPI gives 48. At 72 DPI
                // the result, 24, is raised back to 32.
                int scaled = (int)Math.Round(logicalPixels * dpi / 96f);
                return Math.Max(logicalPixels, scaled);
            }
        }

        private static stdole.IPictureDisp ImageToIPictureDisp(DrawingImage image)
        {
            // GetHbitmap creates a GDI bitmap handle from this copy. Passing fOwn = true below
            // hands that handle to the picture object, which frees it when the picture is
            // released.
            var bitmap = new DrawingBitmap(image);
            IntPtr hBitmap = bitmap.GetHbitmap();

            var pictDesc = new PICTDESC
            {
                cbSizeofstruct = (uint)Marshal.SizeOf(typeof(PICTDESC)),
                picType = 1, // PICTYPE_BITMAP
                hbitmap = hBitmap,
                hpal = IntPtr.Zero
            };

            // The interface IID comes from the GUID attribute on the interop type.
            Guid iidIPictureDisp = typeof(stdole.IPictureDisp).GUID;
            return OleCreatePictureIndirect(ref pictDesc, ref iidIPictureDisp, true);
        }

        /// <summary>
        /// Sequential layout matching the OLE picture description for a bitmap: the struct size,
        /// the picture type, the bitmap handle and the palette handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PICTDESC
        {
            internal uint cbSizeofstruct;
            internal uint picType;
            internal IntPtr hbitmap;
            internal IntPtr hpal;
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which the catch in
        /// GetImage turns into a null image.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern stdole.IPictureDisp OleCreatePictureIndirect(
            [MarshalAs(UnmanagedType.Struct)] ref PICTDESC pictDesc,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Bool)] bool fOwn);

        /// <summary>
        /// Switches Excel to the add-in's tab by the id given in the ribbon XML. This does nothing
        /// before OnLoad, because _ribbon is still null then.
        /// </summary>
        public static void ActivateElroRiaTabIfAvailable()
        {
            try
            {
                Current?._ribbon?.ActivateTab("tabElroRia");
            }
            catch
            {
                // Another ribbon tab may currently be active. Keep startup silent
                // if activation is not possible at that moment.
            }
        }

        // V2.0: Used by controls that need DB connection and an active worksheet.
        public bool GetNeedsConnEnabled(IRibbonControl control)
        {
            // For example: connected, not busy and a worksheet active gives true; a chart sheet
            // active or a loading window showing gives false.
            return ThisAddIn.State?.IsConnected == true && !_isBusy && HasActiveWorksheet();
        }

        // V2.0: Configure Table is active when connected and not busy, for configurators
        // or while the database access state is still unknown.
        public bool GetConfigureEnabled(IRibbonControl control)
        {
            if (ThisAddIn.State?.IsConnected == true && !_isBusy)
            {
                // An unknown access state keeps the button enabled, so that the click can resolve
                // it through EnsureAccessStateKnownAsync and then check the permission itself.
                return ThisAddIn.State?.CanConfigureSharedConfiguration == true
                    || ThisAddIn.State?.IsDatabaseAccessStateKnown != true;
            }
            return false;
        }

        // V2.0: Manage Access is active when connected and not busy, for users who may manage
        // access or while the database access state is still unknown.
        public bool GetManageAccessEnabled(IRibbonControl control)
        {
            if (ThisAddIn.State?.IsConnected == true && !_isBusy)
            {
                return ThisAddIn.State?.CanManageDatabaseAccess == true
                    || ThisAddIn.State?.IsDatabaseAccessStateKnown != true;
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when the access state is known. Otherwise it loads the state and
        /// returns whether it became known. A load that finishes but leaves the state unknown
        /// returns false without any message.
        /// </summary>
        private async Task<bool> EnsureAccessStateKnownAsync()
        {
            if (ThisAddIn.State?.IsDatabaseAccessStateKnown == true)
                return true;

            try
            {
                SetBusy("Checking database access");
                await ThisAddIn.Access.RefreshCurrentDatabaseAccessAsync(
                    ThisAddIn.State?.SqlServer,
                    ThisAddIn.State?.Database);
                return ThisAddIn.State?.IsDatabaseAccessStateKnown == true;
            }
            catch (Exception ex)
            {
                // The loading window is closed before the blocking dialog appears, because the
                // finally block runs only after the dialog returns.
                SetIdle();
                ShowWorkbookMessage(
                    ThisAddIn.State?.DatabaseAccessStateError
                    ?? "Could not verify database access state. Shared configuration and access management are temporarily unavailable. Please try again.");
                return false;
            }
            finally
            {
                // Invalidating here lets the Configure Table and Manage Access buttons reflect the
                // permission that was just loaded.
                SetIdle();
                _ribbon?.Invalidate();
            }
        }

        public bool GetClearFilterVisible(IRibbonControl control)
        {
            // Clear Filter is visible only while the grid reports non-blank filter text for the
            // active sheet.
            return !string.IsNullOrWhiteSpace(ThisAddIn.Grid?.ActiveSheetFilter);
        }

        // "Default filter" is only a meaningful choice when this table actually has one configured
        // (the quick-access mode resolves it with no prompt). When the configurator has chosen
        // every-row-by-default there is nothing to switch, so the control stays out of the ribbon.
        public bool GetDefaultFilterVisible(IRibbonControl control)
        {
            return ThisAddIn.Grid?.CurrentEntityHasDefaultFilter == true;
        }

        public bool GetDefaultFilterPressed(IRibbonControl control)
        {
            // When Grid is null, the toggle shows as pressed.
            return ThisAddIn.Grid?.DefaultFilterEnabled ?? true;
        }

        public bool GetUpgradeVisible(IRibbonControl control)
        {
            var state = ThisAddIn.State;
            // Shown when there is no state, no entitlements, or entitlements without pro features.
            return state == null || state.Entitlements?.HasProFeatures != true;
        }

        public void BtnUpgradePro_Click(IRibbonControl control)
        {
            ProUpgrade.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application), ProFeature.General);
        }

        // Refreshes the ribbon after the access-management flow finishes (or fails).
        public void InvalidateAccessState()
        {
            // Calls Invalidate directly on the calling thread, unlike InvalidateUpdateState, which
            // marshals the call.
            _ribbon?.Invalidate();
        }

        public bool GetUpdateVisible(IRibbonControl control)
        {
            // This callback sits on the group, so the whole Update group is hidden unless
            // UpdateAvailable is true.
            return ThisAddIn.State?.UpdateAvailable == true;
        }

        // A newly-found update reads like an invitation. Once the running version is no longer
        // supported it becomes a firmer prompt instead.
        public string GetUpdateLabel(IRibbonControl control)
        {
            var state = ThisAddIn.State;
            // UpdateRequired takes precedence. Next comes "Update to " followed by a non-blank
            // LatestVersion, and then a generic label.
            if (state?.UpdateRequired == true) return "Update Required";
            if (!string.IsNullOrWhiteSpace(state?.LatestVersion)) return "Update to " + state.LatestVersion;
            return "Update Available";
        }

        public string GetUpdateScreentip(IRibbonControl control)
        {
            var state = ThisAddIn.State;
            // If GetCurrentAppVersion returns null, the tip reads "unknown" for the running
            // version.
            string current = LicenseService.GetCurrentAppVersion() ?? "unknown";
            string latest = string.IsNullOrWhiteSpace(state?.LatestVersion) ? "a newer version" : state!.LatestVersion;

            return state?.UpdateRequired == true
                ? $"This version ({current}) is no longer supported. Update to {latest}."
                : $"You have {current}. Version {latest} is available.";
        }

        public void BtnUpdateAvailable_Click(IRibbonControl control)
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser. If that fails, the address is shown in a message instead.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.tabledesk.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowWorkbookMessage($"Couldn't open the website. Please visit https://www.tabledesk.example");
            }
        }

        public void InvalidateUpdateState()
        {
            // Safe from any thread.
            try { InvokeOnUiThreadAsync(() => _ribbon?.Invalidate()); }
            catch (Exception ex) { }
        }

        // Returns true when the caller should stop: the active sheet has pending changes and the
        // user chose to keep them. Returns false when there is nothing pending or the user chose
        // to discard the edits.
        private static bool WarnIfPendingChanges()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // A missing grid, or a HasPendingChanges call that throws, counts as nothing
                // pending, so the action goes ahead without a prompt.
                if (ThisAddIn.Grid == null) return false;
                if (!ThisAddIn.Grid.HasPendingChanges())
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }

            bool discard = ShowWorkbookConfirm(
                "ElroRia - Unsaved Changes",
                "You have uncommitted changes on this sheet.\r\n" +
                "This action will reload the data and discard your edits.\r\n\r\n" +
                "Commit Changes first to save your work, or discard changes to continue.",
                "Discard Changes",
                "Cancel");
            // The confirm button is "Discard Changes". Choosing it returns false, so the caller
            // proceeds. Cancel returns true, so the caller stops.
            return !discard;
        }

        public async void BtnSettings_Click(IRibbonControl control)
        {
            // The settings dialog is shown before the first await, on the thread that delivered
            // the click. Its return value says whether a connection was made.
            bool connected = SettingsWindow.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application), ThisAddIn.State, ThisAddIn.Auth);
            _ribbon?.Invalidate();

            if (!connected) return;
            // Entity, filters and cached lookups belonged to the previous connection.
            ThisAddIn.Grid?.OnConnectionChanged();

            // From here, configurations and access state load under one loading window. SetIdle
            // runs before any message, so the dialogs never sit beneath the loading window.
            SetBusy("Loading configurations");
            string? accessStateWarning = null;
            string? configLoadError = null;
            var sw = Stopwatch.StartNew();
            try
            {
                // Configurations and the database access state are loaded one after the other.
                // A failure in one (e.g. the connection identity cannot read the configurator
                // catalog tables) must not discard the other.
                try
                {
                    await ThisAddIn.Config.LoadAllFromAzureAsync(ThisAddIn.State!.SqlServer, ThisAddIn.State!.Database);
                }
                catch (Exception configEx)
                {
                    configLoadError = configEx.Message;
                }
                try
                {
                    await ThisAddIn.Access.RefreshCurrentDatabaseAccessAsync(ThisAddIn.State!.SqlServer, ThisAddIn.State!.Database);
                }
                catch (Exception accessEx)
                {
                    accessStateWarning = accessEx.Message;
                }
                var clientIdentity = ThisAddIn.Access.GetCurrentPluginIdentity();
                var databaseType = SqlBatchHelpers.ClassifyDatabaseType(ThisAddIn.State!.SqlServer, ThisAddIn.State!.EngineEdition);
                // Called without await, so the connect flow does not wait for this call.
                RemoteConfigService.LogDatabaseConnectionAsync(
                    clientIdentity,
                    ThisAddIn.State!.SqlServer,
                    ThisAddIn.State!.Database,
                    databaseType,
                    ThisAddIn.State!.EngineEdition,
                    ThisAddIn.State!.AuthMode,
                    LicenseService.GetCurrentAppVersion());
                _ribbon?.Invalidate();

                SetIdle();

                // A configuration load failure stops the flow before the table picker opens. An
                // access-state warning is shown for information only, and the picker still opens
                // after it.
                if (configLoadError != null)
                {
                    ShowWorkbookMessage(
                        "Connected, but the shared table configuration for this database could not be loaded, " +
                        "so configuration changes cannot be saved until it loads. Use Pick Table to try again.\r\n\r\n" +
                        configLoadError);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(accessStateWarning))
                {
                    ShowWorkbookMessage(accessStateWarning!);
                }

                // Passing false opens the picker without the pending-changes prompt, because the
                // grid has just been reset for the new connection.
                await OpenPickerAndLoadAsync(false);
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Pick Table failed:\r\n{ex.Message}");
            }
        }

        public async void BtnPickTable_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;

                // OpenPickerAndLoadAsync runs the pending-changes check itself before opening the
                // picker.
                await OpenPickerAndLoadAsync();
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Pick Table failed:\r\n{ex.Message}");
            }
        }

        public async void BtnRefresh_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                // If the user has pending edits (existing edited rows OR new rows still
                // sitting in an orphan workspace), warn before reloading. Without this,
                // pressing Refresh after typing new rows would silently discard them.
                if (WarnIfPendingChanges()) return;
                // The grid is synced to the active sheet before reloading, so the refresh applies
                // to the entity on the sheet the user is looking at.
                ThisAddIn.Grid!.SyncStateToActiveSheet();
                SetBusy("Refreshing data");
                WinFormsIWin32Window refreshDlgOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                await ThisAddIn.Grid!.RefreshAsync();
                SetIdle();
                // The row-count message is shown only when verbose logging is turned on.
                if (ThisAddIn.State?.VerboseLogging == true)
                {
                    ShowWorkbookMessage(
                            $"Loaded {ThisAddIn.Grid.LastRowCount} rows.");
                }
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Refresh failed:\r\n{ex.Message}");
            }
        }

        public async void BtnFilter_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                // The grid is synced before CurrentEntity is checked, so the check applies to the
                // sheet that is currently active.
                ThisAddIn.Grid!.SyncStateToActiveSheet();
                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                if (ThisAddIn.State?.CurrentEntity == null)
                {
                    ShowWorkbookMessage("Pick a table first.");
                    return;
                }

                if (WarnIfPendingChanges()) return;

                SetBusy("Loading filter options");
                // Columns and lookups are loaded while the loading window shows. The window closes
                // before the wizard opens, since the wizard is modal.
                var cols = await ThisAddIn.Data.GetEntityColumnsAsync(ThisAddIn.State!.CurrentEntity!);
                var fks = await ThisAddIn.Data.GetLookupsAsync(ThisAddIn.State!.CurrentEntity.EntityId);
                var look = new LookupCache(ThisAddIn.Data);
                SetIdle();

                string? filterSql = null;
                // The lambda writes the out parameter into the captured filterSql local, which is
                // read after the await returns.
                bool applied = await InvokeOnUiThreadAsync(() =>
                    FilterWizardWindow.Show(
                        excelOwner,
                        cols,
                        fks,
                        look,
                        ThisAddIn.Grid?.ActiveSheetFilter,
                        out filterSql));

                if (applied)
                {
                    // A blank result from the wizard clears the filter to null, which also hides
                    // the Clear Filter button.
                    ThisAddIn.Grid.ActiveSheetFilter = string.IsNullOrWhiteSpace(filterSql)
                        ? null
                        : filterSql;
                    SetBusy("Applying filter");
                    await ThisAddIn.Grid.RefreshAsync();
                    SetIdle();
                }
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Filter failed:\r\n{ex.Message}");
            }
        }

        public async void BtnConfigureTable_Click(IRibbonControl control)
        {
            try
            {
                // Resolves the access state before the permission check below, because an unknown
                // state leaves this button enabled.
                if (!await EnsureAccessStateKnownAsync())
                    return;

                if (ThisAddIn.State?.CanConfigureSharedConfiguration != true)
                {
                    ShowWorkbookMessage(
                        "Configurator required: once Setup mode is locked, only configurators can change shared table configuration for this database.");
                    return;
                }

                ThisAddIn.Grid.SyncStateToActiveSheet();
                if (WarnIfPendingChanges()) return;

                SetBusy("Loading configurations");
                // The shared configuration is loaded before the window opens. The current entity's
                // schema and table, which may be null, become its initial selection.
                await ThisAddIn.Config.EnsureLoadedAsync(ThisAddIn.State!.SqlServer, ThisAddIn.State!.Database);
                SetIdle();

                string? initialSchema = ThisAddIn.State?.CurrentEntity?.SchemaName;
                string? initialTable = ThisAddIn.State?.CurrentEntity?.TableName;
                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                {
                    bool changed = await InvokeOnUiThreadAsync(() =>
                        ConfigureTableWindow.Show(excelOwner, ThisAddIn.Auth, ThisAddIn.Log, initialSchema, initialTable));
                    // The sheet is reloaded only when the window reports a change.
                    if (changed)
                    {
                        // V2.0: Apply extended properties immediately
                        SetBusy("Applying configuration");
                        await ThisAddIn.Grid.RefreshAsync();
                        SetIdle();
                    }
                }
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Configure Table failed:\r\n{ex.Message}");
            }
        }

        public async void BtnManageAccess_Click(IRibbonControl control)
        {
            try
            {
                var state = ThisAddIn.State;
                // The entitlement gate runs first, so a user without access control sees the
                // upgrade prompt before any database call is made.
                if (state == null || state.Entitlements?.AccessControl != true)
                {
                    ProUpgrade.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application), ProFeature.ManageAccess);
                    return;
                }

                if (!await EnsureAccessStateKnownAsync())
                    return;

                if (ThisAddIn.State?.CanManageDatabaseAccess != true)
                {
                    ShowWorkbookMessage(
                        "Configurator required: once Setup mode is locked, only configurators can manage database access.");
                    return;
                }
                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                bool imported = await InvokeOnUiThreadAsync(() => AccessManagementWindow.Show(
                    excelOwner,
                    ThisAddIn.State?.SqlServer,
                    ThisAddIn.State?.Database));
                // Access state is re-read whatever the window returned, since roles may have
                // changed even when nothing was imported.
                await ThisAddIn.Access.RefreshCurrentDatabaseAccessAsync(
                    ThisAddIn.State?.SqlServer,
                    ThisAddIn.State?.Database);
                _ribbon?.Invalidate();

                // Only an import triggers a sheet reload.
                if (imported && ThisAddIn.Grid != null)
                {
                    SetBusy("Applying imported configuration");
                    await ThisAddIn.Grid.RefreshAsync();
                    SetIdle();
                }
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Manage Access failed:\r\n{ex.Message}");
            }
        }

        public async void BtnClearFilter_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                ThisAddIn.Grid.SyncStateToActiveSheet();
                if (WarnIfPendingChanges()) return;

                SetBusy("Clearing filter");
                // The filter is cleared before the reload, so RefreshAsync loads without it and
                // the Clear Filter button hides on the next invalidate.
                ThisAddIn.Grid.ActiveSheetFilter = null;
                await ThisAddIn.Grid.RefreshAsync();
                SetIdle();
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage(
                    $"Clear Filter failed:\r\n{ex.Message}");
            }
        }

        /// <summary>
        /// Office passes pressed as the toggle's new state. The pressed state shown afterwards
        /// always comes from GetDefaultFilterPressed, which reads Grid.DefaultFilterEnabled.
        /// </summary>
        public async void BtnDefaultFilter_Click(IRibbonControl control, bool pressed)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                ThisAddIn.Grid.SyncStateToActiveSheet();

                // Warn about pending edits as Refresh/Clear Filter do, and snap the toggle back
                // so the ribbon never shows a state that was never applied.
                if (WarnIfPendingChanges())
                {
                    // DefaultFilterEnabled has not been changed at this point, so re-querying the
                    // control returns the toggle to its previous state.
                    _ribbon?.InvalidateControl("btnDefaultFilter");
                    return;
                }

                SetBusy(pressed ? "Applying default filter" : "Loading all rows");
                ThisAddIn.Grid.DefaultFilterEnabled = pressed;
                await ThisAddIn.Grid.RefreshAsync();
                SetIdle();

                // Keep the toggle in sync with what actually got applied.
                _ribbon?.InvalidateControl("btnDefaultFilter");
            }
            catch (Exception ex)
            {
                SetIdle();
                // After a failure, the toggle shows whatever DefaultFilterEnabled holds now, which
                // is the new value if the failure came after it was assigned.
                _ribbon?.InvalidateControl("btnDefaultFilter");
                ShowWorkbookMessage($"Default filter switch failed:\r\n{ex.Message}");
            }
        }

        public async void BtnValidate_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                // This handler shows no loading window. It shows a dialog itself only when the
                // count is zero; other counts produce no dialog here.
                int issues = await ThisAddIn.Grid!.ValidateFullAsync();
                if (issues == 0)
                {
                    WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                    await InvokeOnUiThreadAsync(() => ConfirmationDialogWindow.ShowMessage(excelOwner, "ElroRia", "No issues found.", "OK"));
                }
            }
            catch (Exception ex)
            {
                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                // The error dialog is awaited through InvokeOnUiThreadAsync instead of the
                // blocking ShowWorkbookMessage, which keeps this async handler from blocking its
                // thread.
                await InvokeOnUiThreadAsync(() => ConfirmationDialogWindow.ShowMessage(excelOwner, "ElroRia", $"Validate failed:\r\n{ex.Message}", "OK"));
            }
        }

        public async void BtnSubmit_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;

                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                if (ThisAddIn.State?.IsConnected != true)
                {
                    // When not connected, the user is offered a connection. A successful connect
                    // falls through to the submit. A failure or a Cancel ends the click with a
                    // message.
                    bool doConnect = ShowWorkbookConfirm(
                            "ElroRia",
                            "You are not connected. Connect now?",
                            "Connect",
                            "Cancel");
                    if (doConnect)
                    {
                        SetBusy("Connecting");
                        try
                        {
                            await ThisAddIn.Auth.ConnectAsync();
                            SetIdle();
                            _ribbon?.Invalidate();
                        }
                        catch (Exception ex)
                        {
                            SetIdle();
                            ShowWorkbookMessage($"Connect failed:\r\n{ex.Message}");
                            return;
                        }
                    }
                    else
                    {
                        ShowWorkbookMessage(
                                "Not connected. Click Connect on the ribbon.");
                        return;
                    }
                }

                string result = await ThisAddIn.Grid!.SubmitAsync();
                Current?.SetIdle();
                // The text returned by SubmitAsync is shown only when it is not blank.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    await InvokeOnUiThreadAsync(() => ConfirmationDialogWindow.ShowMessage(excelOwner, "ElroRia", result, "OK"));
                }
            }
            catch (System.Runtime.InteropServices.COMException comEx)
                      when (comEx.HResult == unchecked((int)0x80010001) ||
                            comEx.HResult == unchecked((int)0x8001010A) ||
                            comEx.HResult == unchecked((int)0x800A03EC) ||
                            comEx.HResult == unchecked((int)0x800AC472))
            {
                // Four COM result codes are handled here. Two are reported as a cell still being
                // edited and the other two as Excel being busy. Every other COMException falls to
                // the general catch below.
                SetIdle();
                ShowWorkbookMessage(comEx.HResult == unchecked((int)0x800A03EC) || comEx.HResult == unchecked((int)0x800AC472)
                    ? "Finish editing the current cell, then try again."
                    : "Excel is still processing the previous operation.\n\nPlease wait a moment and try submitting again.");
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Submit failed:\r\n{ex.Message}");
            }
        }

        public void BtnSubmitCurrent_Click(IRibbonControl control)
        {
            // BtnSubmit_Click is async void, so this handler returns as soon as the submit reaches
            // its first await.
            BtnSubmit_Click(control);
        }

        public async void BtnSubmitAll_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;

                WinFormsIWin32Window excelOwner = ExcelWindow.GetOwner(Globals.ThisAddIn?.Application);
                if (ThisAddIn.State?.IsConnected != true)
                {
                    if (ThisAddIn.State?.VerboseLogging == true)
                    {
                        ShowWorkbookMessage(
                                "Not connected. Click Connect on the ribbon.");
                        return;
                    }
                }

                // Commits every sheet in one call under a single loading window. Its result text
                // is shown only when it is not blank.
                SetBusy("Committing all sheets");
                string result = await ThisAddIn.Grid!.SubmitAllSheetsAsync();
                SetIdle();
                if (!string.IsNullOrWhiteSpace(result))
                {
                    await InvokeOnUiThreadAsync(() => ConfirmationDialogWindow.ShowMessage(excelOwner, "ElroRia", result, "OK"));
                }
            }
            catch (System.Runtime.InteropServices.COMException comEx)
                      when (comEx.HResult == unchecked((int)0x80010001) ||
                            comEx.HResult == unchecked((int)0x8001010A) ||
                            comEx.HResult == unchecked((int)0x800A03EC) ||
                            comEx.HResult == unchecked((int)0x800AC472))
            {
                // Uses the same COM result mapping as BtnSubmit_Click.
                SetIdle();
                ShowWorkbookMessage(comEx.HResult == unchecked((int)0x800A03EC) || comEx.HResult == unchecked((int)0x800AC472)
                    ? "Finish editing the current cell, then try again."
                    : "Excel is still processing the previous operation.\n\nPlease wait a moment and try submitting again.");
            }
            catch (Exception ex)
            {
                SetIdle();
                ShowWorkbookMessage($"Submit all failed:\r\n{ex.Message}");
            }
        }

        public void BtnDelete_Click(IRibbonControl control)
        {
            try
            {
                if (!EnsureActiveWorksheet())
                    return;
                // Runs synchronously with no loading window. The grid toggles the delete mark for
                // the current selection.
                ThisAddIn.Grid!.ToggleDeleteForSelection();
            }
            catch (Exception ex)
            {
                ShowWorkbookMessage($"Delete mark failed:\r\n{ex.Message}");
            }
        }

        public void BtnPremiumWorkflow_Click(IRibbonControl control)
        {
            // No connection or worksheet check is made, so this button works even while
            // disconnected.
            ContactUsWindow.Show(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application));
        }

        public void BtnShareIdea_Click(IRibbonControl control)
        {
            ContactUsWindow.ShowIdea(ExcelWindow.GetOwner(Globals.ThisAddIn?.Application));
        }

        // ----- helpers -----

        private async Task OpenPickerAndLoadAsync(bool warnForPendingChanges = true)
        {
            var sw = Stopwatch.StartNew();
            // The connect flow passes false to skip this prompt. Pick Table keeps the default of
            // true and asks first.
            if (warnForPendingChanges && WarnIfPendingChanges())
                return;
            // Awaited through InvokeOnUiThreadAsync so that the loading window is up before the
            // loads begin, unlike the fire-and-forget post that SetBusy makes off-thread.
            await InvokeOnUiThreadAsync(() => SetBusy("Loading available tables"));
            await ThisAddIn.Config.EnsureLoadedAsync(ThisAddIn.State!.SqlServer, ThisAddIn.State!.Database);
            var ents = await ThisAddIn.Data.GetEntitiesAsync();
            await InvokeOnUiThreadAsync(SetIdle);
            // With no entities, a message is shown and the picker never opens.
            if (ents.Count == 0)
            {
                ShowWorkbookMessage("No enabled entities.");
                return;
            }

            EntityInfo? selectedEntity = null;
            EntityInfo? filterEntity = null;
            string? filterSql = null;
            // The out values are written to captured locals inside the lambda and read after the
            // await returns.
            bool confirmed = await InvokeOnUiThreadAsync(() =>
                PickEntityWindow.Show(
                    ExcelWindow.GetOwner(Globals.ThisAddIn?.Application),
                    ents,
                    out selectedEntity,
                    out filterEntity,
                    out filterSql));
            if (confirmed)
            {
                // Warn before replacing the sheet. The selected table becomes
                // CurrentEntity only after this passes.
                string? replaceRisk = ThisAddIn.Grid.DescribeReloadRisk(selectedEntity!);
                if (replaceRisk != null &&
                    !ShowWorkbookConfirm(
                        "ElroRia - Replace Sheet",
                        replaceRisk,
                        "Replace Sheet",
                        "Cancel"))
                {
                    return;
                }

                ThisAddIn.State.CurrentEntity = selectedEntity;
                // The filter is replaced only when the picked filter resolves for this entity.
                // Otherwise the sheet's existing filter stays in place.
                if (EntityFilterKey.TryResolvePickedFilter(selectedEntity!, filterEntity, filterSql, out string resolved))
                    ThisAddIn.Grid.ActiveSheetFilter = resolved;

                var dlg = new PickedItem<EntityInfo>(selectedEntity!);
                await InvokeOnUiThreadAsync(() => SetBusy($"Loading {dlg.Selected.DisplayName}"));

                // If this throws, both callers' catch blocks call SetIdle, so the loading window
                // does not stay open.
                await ThisAddIn.Grid!.RefreshAsync();
                // Only now move to the sheet for the entity that actually loaded.
                await InvokeOnUiThreadAsync(() =>
                {
                    ThisAddIn.Grid.ActivateCurrentEntitySheet();
                    SetIdle();
                });
                if (ThisAddIn.State?.VerboseLogging == true)
                {
                    ShowWorkbookMessage($"Loaded {ThisAddIn.State.CurrentEntity!.DisplayName} ({ThisAddIn.Grid.LastRowCount} rows).");
                }
            }
        }

        // Workbook events only refresh the ribbon gating.
        private void OnWorkbookActivated(Excel.Workbook wb)
        {
            // Workbook switches change whether a worksheet is active, which the getEnabled
            // callbacks check again after this.
            _ribbon?.Invalidate();
        }

        private void OnWorkbookOpened(Excel.Workbook wb)
        {
            _ribbon?.Invalidate();
        }

        private void OnNewWorkbook(Excel.Workbook wb) => _ribbon?.Invalidate();

        private void OnWorkbookDeactivated(Excel.Workbook wb) => _ribbon?.Invalidate();
    }
}
