/*
 * Keeps one message-board process per user session and turns its window into a notification-area
 * app. A static path runs before the window exists: TryBecomePrimaryInstance takes a named mutex,
 * or, when another process holds it, signals that holder through two named events and waits for it
 * to confirm that it showed its window. The instance path runs once the window exists: Start
 * subclasses the window so it receives tray callbacks, adds the icon, makes the close button hide
 * the window, and starts a thread-pool listener that moves ShowWindow onto the UI thread. Static
 * preferences for close-to-tray and the HKCU Run autostart entry apply to both paths, and Dispose
 * undoes the icon, the subclass and the events.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;

namespace DalroLia.App.Services;

/// <summary>
/// Running message board in the notification area: close hides the window,
/// autostart launches hidden, and a second start focuses the first.
/// </summary>
public sealed class BackgroundHost : IDisposable
{
    /// <summary>Windows autostart appends this switch: launch hidden.</summary>
    public const string BackgroundArgument = "--background";

    /// <summary>
    /// The Run value holds the quoted executable path followed by BackgroundArgument.
    /// IsAutostartEnabled only checks that the value is a string, not where it points.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DalroLiaMessageboard";
    /// <summary>
    /// The Local\ prefix scopes the mutex and both events to the current session, so each signed-in
    /// session elects its own primary instance.
    /// </summary>
    private const string MutexName = @"Local\DalroLia.Messageboard.Instance";
    /// <summary>
    /// A second start sets Show. The primary sets Shown after ShowWindow has run, which
    /// acknowledges the request.
    /// </summary>
    private const string ShowEventName = @"Local\DalroLia.Messageboard.Show";
    private const string ShownEventName = @"Local\DalroLia.Messageboard.Shown";
    /// <summary>
    /// PeerShowTimeout limits the wait for the Shown acknowledgement after signalling.
    /// PeerEventWait limits the whole polling loop, which covers a primary that holds the mutex but
    /// has not yet created its events.
    /// </summary>
    private static readonly TimeSpan PeerShowTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PeerEventWait = TimeSpan.FromSeconds(3);

    private const int SwShowNormal = 1;
    /// <summary>
    /// Passed to AllowSetForegroundWindow so the primary process may take the foreground when it
    /// shows itself at a second start's request.
    /// </summary>
    private const uint AllowAnyProcessForeground = 0xFFFFFFFF;
    /// <summary>
    /// The shell posts this callback message to _hwnd for icon mouse events. WindowProc reads the
    /// mouse message from the low word of lParam.
    /// </summary>
    private const uint WmTray = 0x8001;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmLButtonDblClk = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    private const uint NimAdd = 0;
    private const uint NimDelete = 2;
    private const uint NifMessage = 1;
    private const uint NifIcon = 2;
    private const uint NifTip = 4;
    private const uint MfString = 0;
    private const uint TpmReturnCmd = 0x100;
    private const uint TpmRightButton = 0x2;
    private const int CmdOpen = 1;
    private const int CmdExit = 2;
    private const int IdiApplication = 32512;
    private const nuint SubclassId = 3698;

    private static Mutex? s_instanceMutex;

    private readonly MainWindow _window;
    private readonly nint _hwnd;
    private readonly SubclassProc _proc;
    /// <summary>
    /// _trayAdded gates close-to-tray, so the window is never hidden while there is no icon to
    /// bring it back. _disposed is volatile because the thread-pool listener loop reads it.
    /// </summary>
    private bool _trayAdded;
    private bool _exiting;
    private volatile bool _disposed;
    /// <summary>
    /// Stays true until LoadSettingsAsync reads a stored "0".
    /// </summary>
    private static bool s_closeToTray = true;
    private EventWaitHandle? _showEvent;
    private EventWaitHandle? _shownEvent;

    public BackgroundHost(MainWindow window)
    {
        _window = window;
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        _proc = WindowProc;   // keep the delegate alive while subclassed.
    }

    /// <summary>True when Windows started the process via the autostart entry.</summary>
    public static bool StartedInBackground =>
        Environment.GetCommandLineArgs().Skip(1).Any(a =>
            string.Equals(a, BackgroundArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>Close button hides to the tray (user preference).</summary>
    public static bool CloseToTray { get => s_closeToTray; set => s_closeToTray = value; }

    /// <summary>True when this process owns the global single-instance mutex.</summary>
    public static bool OwnsPrimaryInstance { get; private set; }

    /// <summary>
    /// Becomes the one running message board, or asks the running instance to show its window.
    /// </summary>
    public static bool TryBecomePrimaryInstance(out string reason)
    {
        // Reset on each call, so only a successful branch below can report ownership.
        OwnsPrimaryInstance = false;
        try
        {
            // Opens the existing mutex or creates it without taking ownership. Only TryAcquire
            // takes ownership.
            var mutex = new Mutex(false, MutexName);
            // Keep the sole managed owner alive for the whole process. A GC finalizer
            // must never release a mutex that another background instance owns.
            s_instanceMutex = mutex;
            // Succeeds immediately or fails immediately, because the wait has a zero timeout.
            if (TryAcquire(mutex, out var abandoned))
            {
                OwnsPrimaryInstance = true;
                // abandoned means the previous owner ended without releasing the mutex. WaitOne
                // still grants ownership to this process.
                reason = abandoned
                    ? "Vorige Instanz war beendet; lokaler Start verarbeitet den Empfang."
                    : "diese Instanz ist der genau eine Hintergrundempfänger.";
                return true;
            }

            StartupLog.Info("Einzelinstanz-Sperre ist belegt. Warte, ob die andere Instanz ihr Fenster zeigt.");
            // If the running instance shows its window, this process does not become primary.
            // Otherwise the mutex is tried once more, because the holder may have exited in the
            // meantime.
            var peerShown = TrySignalRunningInstance();
            if (!peerShown && TryAcquire(mutex, out abandoned))
            {
                OwnsPrimaryInstance = true;
                reason = abandoned
                    ? "Warteinstanz hat die Sperre nach einem Absturz erhalten; lokaler Start verarbeitet den Empfang."
                    : "diese Instanz hat die genau eine Sperre erhalten.";
                return true;
            }
            reason = SingleInstanceDecision.Explain(false, false, peerShown);
            return SingleInstanceDecision.KeepProcessAlive(false, false, peerShown, ref reason);
        }
        catch (Exception ex)
        {
            // Fail open for the first live instance. Dropping the process on a
            // local security/API failure can leave no running app at all.
            StartupLog.Error("Single-instance guard", ex);
            OwnsPrimaryInstance = true;
            reason = "Einzelinstanz-Schutz fehlgeschlagen (" + ex.GetType().Name + ": "
                + ex.Message + "). Diese Instanz startet trotzdem.";
            return true;
        }
    }

    private static bool TryAcquire(Mutex mutex, out bool abandoned)
    {
        abandoned = false;
        // The zero timeout never blocks. An AbandonedMutexException still means this thread now
        // owns the mutex.
        try { return mutex.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { abandoned = true; return true; }
    }

    private static bool TrySignalRunningInstance()
    {
        // Polls every 50 ms until the 3-second deadline passes.
        var deadline = DateTime.UtcNow + PeerEventWait;
        DateTime? firstEventMissing = null;
        while (DateTime.UtcNow < deadline)
        {
            EventWaitHandle? showEvent = null;
            try
            {
                // The primary creates both events in ListenForSecondStart. Until it does, opening
                // them throws WaitHandleCannotBeOpenedException.
                showEvent = EventWaitHandle.OpenExisting(ShowEventName);
                using var shownEvent = EventWaitHandle.OpenExisting(ShownEventName);
                AllowSetForegroundWindow(AllowAnyProcessForeground);
                // Clears a Shown signal left over from an earlier show, such as a tray click, so
                // WaitOne only counts the acknowledgement for this request.
                shownEvent.Reset();
                showEvent.Set();
                // True only when the primary's ShowWindow ran within PeerShowTimeout.
                return shownEvent.WaitOne(PeerShowTimeout);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // If Show is missing, the primary is not listening yet, so polling continues and
                // the grace timer resets.
                if (showEvent is null)
                {
                    firstEventMissing = null;
                }
                else if (firstEventMissing is not { } firstMissing)
                {
                    firstEventMissing = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - firstMissing > TimeSpan.FromMilliseconds(400))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warning("Start", "Laufende Instanz nicht ansprechbar: " + ex.Message);
                return false;
            }
            finally
            {
                // Closes only this process's reference to the event.
                showEvent?.Dispose();
            }
            // Blocks the calling thread, because this runs during startup before any UI exists.
            Thread.Sleep(50);
        }
        return false;
    }

    // ---------------------------------------------------------------- autostart

    public static bool IsAutostartEnabled()
    {
        try
        {
            // Opened read-only. A missing key yields null, so the result is false.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) is string;
        }
        catch
        {
            return false;
        }
    }

    public static void SetAutostart(bool enabled)
    {
        // Opens the key with write access, or creates it. Unlike IsAutostartEnabled, registry
        // exceptions reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Programmpfad unbekannt.");
            // Quoting keeps a path with spaces as a single argument. The trailing switch is what
            // StartedInBackground matches, ignoring case.
            key.SetValue(RunValueName, "\"" + exe + "\" " + BackgroundArgument);
        }
        else
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    // ------------------------------------------------------------- preferences

    public static async Task LoadSettingsAsync(SettingsService settings)
    {
        try
        {
            // Any stored value other than "0" keeps close-to-tray on.
            s_closeToTray = await settings.GetPlainAsync("app.closeToTray").ConfigureAwait(false) != "0";
        }
        catch (Exception ex)
        {
            AppLog.Warning("Einstellungen", "Tray-Einstellung nicht lesbar: " + ex.Message);
        }
    }

    public static Task SaveCloseToTrayAsync(SettingsService settings, bool enabled)
    {
        // The in-memory flag changes before the save, so the preference takes effect even if
        // persisting it fails.
        s_closeToTray = enabled;
        return settings.SavePlainAsync("app.closeToTray", enabled ? "1" : "0");
    }

    // ------------------------------------------------------------- tray lifetime

    /// <summary>
    /// Adds the tray icon and hooks the window's close button. Failing to add the
    /// icon is survivable: the app keeps its conventional close-exits behavior.
    /// </summary>
    public bool Start()
    {
        try
        {
            // The subclass must be in place before the icon is added, because the shell posts icon
            // callbacks to _hwnd and they would otherwise go unhandled.
            if (!SetWindowSubclass(_hwnd, _proc, SubclassId, 0))
                return false;

            var data = NewData();
            _trayAdded = ShellNotifyIcon(NimAdd, ref data);
            if (!_trayAdded)
            {
                // Undoes the subclass, so a failed start leaves the window unhooked and close
                // still exits.
                RemoveSubclass();
                return false;
            }

            // The handler is never removed. After ExitApp sets _exiting, or after Dispose clears
            // _trayAdded, close proceeds normally.
            _window.AppWindow.Closing += (_, args) =>
            {
                if (!_exiting && s_closeToTray && _trayAdded)
                {
                    args.Cancel = true;
                    _window.AppWindow.Hide();
                }
            };

            // Runs last, so the Show event only exists once the icon and close handling are ready
            // for a second start.
            ListenForSecondStart();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("Start", "Infobereich-Symbol nicht verfügbar: " + ex.Message);
            return false;
        }
    }

    public void HideToTray()
    {
        if (_trayAdded)
            _window.AppWindow.Hide();
    }

    public void ShowWindow()
    {
        try
        {
            // A minimized window is restored first, because showing it alone would leave it
            // minimized.
            if (_window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
                presenter.Restore();
            ShowWindowNative(_hwnd, SwShowNormal);
            _window.AppWindow.Show();
            SetForegroundWindow(_hwnd);
            _window.Activate();
            // Acknowledges a waiting second start. It is also set on tray clicks, which is why
            // TrySignalRunningInstance resets it before signalling.
            _shownEvent?.Set();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Start", "Fenster konnte nicht nach vorn geholt werden: " + ex.Message);
        }
    }

    private void ExitApp()
    {
        // Must be set before Dispose and Exit, so the Closing handler does not cancel the final
        // close.
        _exiting = true;
        StartupLog.Info("Beenden über das Infobereich-Menü.");
        Dispose();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    private void ListenForSecondStart()
    {
        try
        {
            // AutoReset means each Set wakes the listener exactly once.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            _shownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShownEventName);
            // The loop keeps its own reference. After Dispose, WaitOne throws
            // ObjectDisposedException and the loop ends.
            var waitHandle = _showEvent;
            _ = Task.Run(() =>
            {
                while (!_disposed)
                {
                    try
                    {
                        // The 500 ms timeout lets the loop recheck _disposed. TryEnqueue returns
                        // false when the UI dispatcher queue no longer accepts work.
                        if (waitHandle.WaitOne(500) && !_disposed
                            && !_window.DispatcherQueue.TryEnqueue(ShowWindow))
                        {
                            AppLog.Warning("Start",
                                "Zweitstart: Fenster konnte nicht auf dem UI-Thread geöffnet werden.");
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Start", "Zweitstart-Signal nicht mehr abgehört.", ex);
                        break;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Warning("Start", "Zweitstart-Signal nicht verfügbar: " + ex.Message);
        }
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (msg == WmTray)
        {
            // Keeps the low 16 bits, which carry the mouse message for the icon.
            var mouse = (uint)(lParam.ToInt64() & 0xFFFF);
            switch (mouse)
            {
                case WmLButtonUp:
                case WmLButtonDblClk:
                    ShowWindow();
                    break;
                case WmRButtonUp:
                    ShowMenu();
                    break;
            }
            // Tray callbacks are consumed here. All other messages go to DefSubclassProc so normal
            // window handling is unchanged.
            return nint.Zero;
        }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, MfString, CmdOpen, "Nachrichtenbrett öffnen");
            AppendMenu(menu, MfString, CmdExit, "Beenden");
            GetCursorPos(out var at);
            // Bringing the window to the foreground before tracking the menu lets the menu close
            // when the user clicks elsewhere. The empty message posted afterwards completes that
            // pattern.
            SetForegroundWindow(_hwnd);
            // TpmReturnCmd makes the call return the chosen id, or 0 when the menu is dismissed,
            // instead of posting a command message. That lets the choice be handled inline.
            var command = TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton,
                at.X, at.Y, _hwnd, nint.Zero);
            PostMessage(_hwnd, 0, nint.Zero, nint.Zero);
            if (command == CmdOpen) ShowWindow();
            else if (command == CmdExit) ExitApp();
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Uses the first small icon from the executable, or the stock application icon when extraction
    /// fails. The pair of _hwnd and uID 1 identifies the icon, so Dispose can rebuild the same data
    /// to delete it.
    /// </summary>
    private NotifyIconData NewData()
    {
        var icon = nint.Zero;
        var path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
        {
            var small = new nint[1];
            if (ExtractIconEx(path, 0, null, small, 1) > 0)
                icon = small[0];
        }
        if (icon == nint.Zero)
            icon = LoadIcon(nint.Zero, IdiApplication);

        return new NotifyIconData
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = WmTray,
            hIcon = icon,
            szTip = "Nachrichtenbrett",
        };
    }

    private void RemoveSubclass() => RemoveWindowSubclass(_hwnd, _proc, SubclassId);

    public void Dispose()
    {
        // Repeated calls, for example from ExitApp and again later, do nothing.
        if (_disposed)
            return;
        // Set first, so the listener loop stops within its 500 ms wait.
        _disposed = true;
        try
        {
            if (_trayAdded)
            {
                var data = NewData();
                // The shell matches the icon to delete by window and uID, so a freshly built
                // struct works.
                ShellNotifyIcon(NimDelete, ref data);
                _trayAdded = false;
            }
            RemoveSubclass();
            _showEvent?.Dispose();
            _shownEvent?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Start", "Infobereich-Symbol nicht entfernt: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ native

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint[]? large, nint[]? small, uint count);

    [DllImport("user32.dll", EntryPoint = "LoadIcon")]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenu", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint reserved);

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindowNative(nint hwnd, int command);

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// The sequential layout and fixed SizeConst buffers match the shell's structure. cbSize is
    /// taken from this full layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Matches the comctl32 subclass callback signature. The instance passed to native code is the
    /// one held in _proc.
    /// </summary>
    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);
}
