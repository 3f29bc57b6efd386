/*
 * Hosts the Crayon plug-in in Rhino together with the Windows helpers it relies on. SketchPlugin
 * creates the shared SketchController when Rhino constructs it, and on load registers the panel,
 * starts painting and sidebar watching, and subscribes the MCP connection and agent to Rhino's
 * idle and document-close events, undoing those subscriptions at shutdown. PenHook and KeyHook
 * hook the thread that installs them: one keeps the latest pen pressure and lets pen clicks on the
 * panel count as mouse clicks, the other swallows digits 0 to 3 in a viewport and posts digit and
 * Escape events to the UI loop. ChildProcess ends a helper together with its children.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Runtime;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Shared ownership for external helpers. A crashed Node host or Rhino must
    /// not leave the launcher/agent process tree running.
    /// </summary>
    static class ChildProcess
    {
        /// <summary>
        /// Takes ownership: the process is disposed on every path, so callers must not use it
        /// afterwards. taskkill with /T /F ends it and all its descendants; if that fails or runs
        /// past three seconds, only the process itself is killed, and errors from that are ignored.
        /// </summary>
        public static void Stop(Process owned)
        {
            if (owned == null) return;

            try
            {
                if (owned.HasExited) return;

                // Reading Handle first makes the Process object open the process, so the id given
                // to taskkill still names it while taskkill runs.
                IntPtr handle = owned.Handle;
                int id = owned.Id;
                var stop = new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"),
                    "/PID " + id.ToString(CultureInfo.InvariantCulture) + " /T /F");
                stop.UseShellExecute = false;
                stop.CreateNoWindow = true;
                stop.WindowStyle = ProcessWindowStyle.Hidden;
                // Both outputs are redirected and drained asynchronously so taskkill cannot stall
                // on a full pipe.
                stop.RedirectStandardOutput = true;
                stop.RedirectStandardError = true;
                using (Process terminator = Process.Start(stop))
                {
                    terminator.BeginOutputReadLine();
                    terminator.BeginErrorReadLine();
                    // A timeout or a nonzero exit code counts as failure and falls through to the
                    // Kill fallback.
                    if (!terminator.WaitForExit(3000) || terminator.ExitCode != 0)
                        throw new InvalidOperationException(
                            "Windows could not stop the process tree.");
                }
                GC.KeepAlive(handle);
            }
            catch (Exception)
            {
                try { if (!owned.HasExited) owned.Kill(); } catch (Exception) { }
            }
            finally
            {
                owned.Dispose();
            }
        }
    }

    /// <summary>
    /// Watches pointer and mouse messages on the installing thread, keeping the latest pen pressure
    /// for Pressure and clearing the pen signature on pen-made clicks over the panel window.
    /// </summary>
    static class PenHook
    {
        private const int WH_GETMESSAGE = 3;
        private const int WM_POINTERUPDATE = 581;
        private const int WM_POINTERDOWN = 582;
        private const int WM_POINTERCAPTURECHANGED = 588;
        // Mouse messages that Windows synthesizes from a pen carry a pen
        // signature in their extra information. Over the panel's own window
        // that signature is cleared, so the panel takes the click as a
        // plain mouse click.
        private const int WM_MOUSEFIRST = 512;
        private const int WM_MOUSELAST = 526;
        private const long FromPenMask = 0xFFFFFF00L;
        private const long FromPen = 0xFF515700L;
        private const int PT_PEN = 3;
        private const uint POINTER_FLAG_INCONTACT = 0x00000004;
        private const uint PEN_MASK_PRESSURE = 0x00000001;
        // Windows reports pen pressure from 0 to 1024.
        private const double FullPressure = 1024.0;
        // How long a reading stays valid.
        private const int FreshMilliseconds = 250;

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Kept in a static field so the delegate stays reachable for as long as the native hook
        /// calls into it.
        /// </summary>
        private static readonly HookProc callback = OnMessage;
        private static IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Latest reading, -1 when unknown, and the TickCount at which Read stored it.
        /// </summary>
        private static double pressure = -1;
        private static int readAt = 0;

        /// <summary>
        /// The attached panel's own window, whatever Rhino happens to have
        /// it docked into, so the click is reported as its own.
        /// </summary>
        public static Func<IntPtr> PanelWindow;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool GetPointerType(uint pointerId, out int pointerType);
        [DllImport("user32.dll")]
        private static extern bool GetPointerPenInfo(uint pointerId, out POINTER_PEN_INFO penInfo);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern IntPtr GetMessageExtraInfo();
        [DllImport("user32.dll")]
        private static extern IntPtr SetMessageExtraInfo(IntPtr lParam);

        /// <summary>
        /// The pen's contact pressure from 0 to 1, or a negative value while
        /// nothing is known: no contact, a contact that is not a pen, or
        /// nothing being read at all.
        /// </summary>
        public static double Pressure
        {
            get
            {
                // Example: a reading stored at tick 1000 is returned up to tick 1249; from 1250 it
                // is stale and -1 comes back, so a pen that stops sending updates reads as unknown
                // within a quarter second.
                if (hook == IntPtr.Zero || pressure < 0
                    || Environment.TickCount - readAt >= FreshMilliseconds)
                    return -1;
                return pressure;
            }
        }

        public static void Install()
        {
            // Does nothing if already installed or not on Windows; the hook sees only messages for
            // windows of the calling thread.
            if (hook != IntPtr.Zero || !HostUtils.RunningOnWindows) return;
            pressure = -1;
            // WH_GETMESSAGE sees the pointer and mouse messages posted to
            // this thread's windows.
            hook = SetWindowsHookEx(WH_GETMESSAGE, callback, IntPtr.Zero, GetCurrentThreadId());
        }

        public static void Remove()
        {
            if (hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        /// <summary>
        /// lParam points at the MSG being retrieved: the window first, the message number one
        /// pointer further, wParam two pointers in. Mouse messages go to the pen-click check,
        /// pointer messages to Read, and each message then goes on to the next hook.
        /// </summary>
        private static IntPtr OnMessage(int code, IntPtr wParam, IntPtr lParam)
        {
            // No managed exception may escape the hook it is called from.
            try
            {
                if (code >= 0 && lParam != IntPtr.Zero)
                {
                    int message = Marshal.ReadInt32(lParam, IntPtr.Size);
                    if (message >= WM_MOUSEFIRST && message <= WM_MOUSELAST)
                        LetPanelHavePenClick(Marshal.ReadIntPtr(lParam));
                    else if (message >= WM_POINTERUPDATE && message <= WM_POINTERCAPTURECHANGED)
                        Read(message, Marshal.ReadIntPtr(lParam, 2 * IntPtr.Size));
                }
            }
            catch { }
            return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        // Only on a click over the panel's own window, and only from a pen: a
        // click anywhere else, or one from the mouse, is left untouched so
        // Rhino still sees it.
        private static void LetPanelHavePenClick(IntPtr window)
        {
            // Extra info without the pen signature, or a target other than the panel window,
            // leaves the message as it is.
            long extra = GetMessageExtraInfo().ToInt64();
            if ((extra & FromPenMask) != FromPen) return;
            if (PanelWindow != null && window == PanelWindow()) SetMessageExtraInfo(IntPtr.Zero);
        }

        /// <summary>
        /// A message from a non-pen pointer returns early and keeps the previous reading. For a
        /// pen, every message in the hooked range refreshes the time; only a down or update in
        /// contact with pressure data stores a value, anything else stores -1. Example: raw 512
        /// stores 0.5, raw 1200 stores 1.0.
        /// </summary>
        private static void Read(int message, IntPtr wParam)
        {
            // LOWORD of a down/up/updated-event's wParam is the pointer ID.
            uint pointerId = unchecked((uint)(wParam.ToInt64() & 0xFFFF));
            int pointerType;
            if (!GetPointerType(pointerId, out pointerType) || pointerType != PT_PEN) return;

            double value = -1;
            if (message == WM_POINTERUPDATE || message == WM_POINTERDOWN)
            {
                POINTER_PEN_INFO info;
                if (GetPointerPenInfo(pointerId, out info)
                    && (info.pointerInfo.pointerFlags & POINTER_FLAG_INCONTACT) != 0)
                {
                    // Capped at full pressure.
                    if ((info.penMask & PEN_MASK_PRESSURE) != 0 || info.pressure > 0)
                        value = Math.Min(1.0, info.pressure / FullPressure);
                }
            }

            pressure = value;
            readAt = Environment.TickCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        /// <summary>
        /// These layouts follow the Win32 structures field for field, since GetPointerPenInfo
        /// writes straight into this memory; reordering or dropping a field shifts every later one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINTER_INFO
        {
            public int pointerType;
            public uint pointerId;
            public uint frameId;
            public uint pointerFlags;
            public IntPtr sourceDevice;
            public IntPtr hwndTarget;
            public POINT ptPixelLocation;
            public POINT ptHimetricLocation;
            public POINT ptPixelLocationRaw;
            public POINT ptHimetricLocationRaw;
            public uint dwTime;
            public uint historyCount;
            public int inputData;
            public uint dwKeyStates;
            public ulong performanceCount;
            public int buttonChangeType;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINTER_PEN_INFO
        {
            public POINTER_INFO pointerInfo;
            public uint penFlags;
            public uint penMask;
            public uint pressure;
            public uint rotation;
            public int tiltX;
            public int tiltY;
        }
    }

    /// <summary>
    /// Claims the digit keys 0 to 3 while a viewport has the keyboard and no
    /// command runs, and reports Escape and a double Escape.
    /// </summary>
    static class KeyHook
    {
        private const int WH_KEYBOARD = 2;
        private const int HC_ACTION = 0;

        private const int VK_BACK = 0x08;
        private const int VK_RETURN = 0x0D;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_SPACE = 0x20;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;
        private const int DoublePress = 500;
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        private static readonly HookProc callback = OnKey;

        private static IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Called only through AsyncInvoke on the UI loop, never inside the hook itself.
        /// </summary>
        private static Action<int> onDigit;
        private static Action<bool> onEscape;
        private static Action onEscapeTwice;
        /// <summary>
        /// typing is set once a text key reaches Rhino and cleared by Enter, Escape, Space, a
        /// running command, focus leaving the viewport, or any command ending. escaped and
        /// escapedAt remember a first Escape for double-press timing.
        /// </summary>
        private static bool typing;
        private static bool escaped;
        private static int escapedAt;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// While any check returns true, every key passes through untouched and a pending first
        /// Escape is forgotten.
        /// </summary>
        public static readonly List<Func<bool>> TextEntry = new List<Func<bool>>();

        private static bool Typing()
        {
            foreach (Func<bool> check in TextEntry) if (check()) return true;
            return false;
        }

        /// <summary>
        /// Handlers are stored before the early return, so a second call while installed swaps the
        /// callbacks without adding another hook.
        /// </summary>
        public static void Install(Action<int> digitHandler, Action<bool> escapeHandler, Action escapeTwiceHandler)
        {
            onDigit = digitHandler;
            onEscape = escapeHandler;
            onEscapeTwice = escapeTwiceHandler;
            if (hook != IntPtr.Zero || !HostUtils.RunningOnWindows) return;
            typing = false;
            escaped = false;
            hook = SetWindowsHookEx(WH_KEYBOARD, callback, IntPtr.Zero, GetCurrentThreadId());
            Command.EndCommand += OnEndCommand;
        }

        public static void Remove()
        {
            if (hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            Command.EndCommand -= OnEndCommand;
        }

        private static void OnEndCommand(object sender, CommandEventArgs e) { typing = false; }

        private static IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                bool pressed = (lParam.ToInt64() & 0x80000000) == 0; // transition state: 1 = key going up
                bool repeat = (lParam.ToInt64() & 0x40000000) != 0;  // previous state: 1 = key repeat
                if (code == HC_ACTION && pressed)
                {
                    int key = wParam.ToInt32();
                    if (Typing())
                    {
                        escaped = false;
                        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
                    }
                    // Auto-repeat of a held key never counts toward Escape events.
                    if (!repeat)
                    {
                        if (EscapedTwice(key, Environment.TickCount))
                            Eto.Forms.Application.Instance.AsyncInvoke(() => onEscapeTwice?.Invoke());
                        else if (key == VK_ESCAPE)
                        {
                            // Captured at key time, because the posted handler runs later, after
                            // Rhino may already have acted on the Escape.
                            bool inCommand = Command.InCommand();
                            Eto.Forms.Application.Instance.AsyncInvoke(() => onEscape?.Invoke(inCommand));
                        }
                    }
                    // Returning nonzero swallows the key so Rhino never receives it; Escape is
                    // never claimed and always reaches Rhino.
                    if (Claim(key, repeat)) return new IntPtr(1);
                }
            }
            catch { }
            return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        /// <summary>
        /// Example: Escape at tick 1000 arms it; another at 1300 is within 500 ms, reports a double
        /// instead of a single Escape and disarms; a third at 1400 only arms again. Any other key
        /// disarms.
        /// </summary>
        private static bool EscapedTwice(int key, int now)
        {
            if (key != VK_ESCAPE) { escaped = false; return false; }
            bool doublePress = escaped && now - escapedAt <= DoublePress;
            escaped = !doublePress;
            escapedAt = now;
            return doublePress;
        }

        private static bool Claim(int key, bool repeat)
        {
            // The key is only ours when Rhino has no command running and the
            // viewport has the keyboard: a digit typed elsewhere must reach it.
            if (Command.InCommand() || !ViewportHasFocus()) { typing = false; return false; }
            switch (key)
            {
                case VK_RETURN:
                case VK_ESCAPE:
                case VK_SPACE: typing = false; return false;
            }
            // Top-row and keypad digits 0 to 3 map to 0 to 3, so key 0x62 gives 2; any other key
            // gives -1.
            int digit = key >= 0x30 && key <= 0x33 ? key - 0x30
                      : key >= 0x60 && key <= 0x63 ? key - 0x60
                      : -1;
            bool modifierHeld = Down(VK_SHIFT) || Down(VK_CONTROL) || Down(VK_MENU)
                     || Down(VK_LWIN) || Down(VK_RWIN);
            if (digit >= 0 && !modifierHeld && !typing)
            {
                // A held digit is still swallowed, but only the first press
                // is reported.
                if (!repeat) Eto.Forms.Application.Instance.AsyncInvoke(() => onDigit?.Invoke(digit));
                return true;
            }
            // A modified digit, digits 4 to 9, letters or punctuation start Rhino text entry,
            // after which even bare digits pass through until typing is cleared.
            if (IsTextKey(key)) typing = true;
            return false;
        }

        private static bool Down(int key) { return (GetKeyState(key) & 0x8000) != 0; }

        // Keys that start typed input for Rhino; once one is pressed, digits
        // are left to Rhino as well until the typing ends.
        private static bool IsTextKey(int key)
        {
            if (key >= 0x30 && key <= 0x39) return true;
            if (key >= 0x41 && key <= 0x5A) return true;
            if (key >= 0x60 && key <= 0x6F) return true;
            if (key >= 0xBA && key <= 0xC0) return true;
            if (key >= 0xDB && key <= 0xDF) return true;
            return key == 0xE2;
        }

        /// <summary>
        /// Focus on the main window counts; otherwise a view of the active document matches when it
        /// is the focused window, contains it, or sits inside it.
        /// </summary>
        private static bool ViewportHasFocus()
        {
            IntPtr focus = GetFocus();
            if (focus == IntPtr.Zero) return false;
            if (focus == RhinoApp.MainWindowHandle()) return true;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            foreach (RhinoView view in doc.Views)
            {
                IntPtr handle = view.Handle;
                if (handle == focus || IsChild(handle, focus) || IsChild(focus, handle)) return true;
            }
            return false;
        }
    }

    public class SketchPlugin : PlugIn
    {
        /// <summary>
        /// Set by the constructor; CrayonCommand reaches the controller through it.
        /// </summary>
        public static SketchPlugin Instance { get; private set; }

        public SketchPlugin()
        {
            Instance = this;
            Controller = new SketchController();
        }

        public SketchController Controller { get; }

        /// <summary>
        /// Loads with Rhino, so the panel, painting and event subscriptions exist before the
        /// command is first run.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            Panels.RegisterPanel(this, typeof(SketchPanel), "Crayon", PanelIcon(), PanelType.System);
            Controller.StartPainting();
            Sidebar.Watch();
            RhinoApp.Idle += RhinoMcpConnection.OnStartup;
            RhinoDoc.CloseDocument += Agent.DocumentClosed;
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            RhinoApp.Idle -= RhinoMcpConnection.OnStartup;
            RhinoDoc.CloseDocument -= Agent.DocumentClosed;
            Agent.Shutdown();
            Controller.Shutdown();
        }

        /// <summary>
        /// Redraws the panel tab's icon.
        /// </summary>
        internal static void ShowTabIcon() { Panels.ChangePanelIcon(typeof(SketchPanel), PanelIcon()); }

        private static string brandSvg;

        /// <summary>
        /// The brand mark, read once from the SVG embedded in the assembly.
        /// </summary>
        internal static string BrandSvg
        {
            get
            {
                if (brandSvg != null) return brandSvg;
                // The name must match the embedded resource; otherwise the stream is null and
                // building the reader throws.
                using (Stream stream = typeof(SketchPlugin).Assembly.GetManifestResourceStream("RhinoSketchingTool.crayon-mark.svg"))
                using (StreamReader reader = new StreamReader(stream))
                    return brandSvg = reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The panel tab's icon, rasterized from the brand mark at Rhino's
        /// panel icon size.
        /// </summary>
        private static System.Drawing.Icon PanelIcon()
        {
            // Never below 16 pixels: a reported width of 12 gives a 16 by 16 icon, while 24 stays
            // 24.
            int size = Math.Max(16, Panels.IconSizeInPixels.Width);
            using (System.Drawing.Bitmap bitmap = DrawingUtilities.BitmapFromSvg(BrandSvg, size, size))
            // The clone owns a handle of its own, so the one from GetHicon
            // is destroyed here.
            {
                IntPtr native = bitmap.GetHicon();
                try
                {
                    using (System.Drawing.Icon constructed = System.Drawing.Icon.FromHandle(native))
                        return (System.Drawing.Icon)constructed.Clone();
                }
                finally { DestroyIcon(native); }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr icon);
    }

    /// <summary>
    /// Opens the sketch panel and activates the sketching tool.
    /// </summary>
    public class CrayonCommand : Command
    {
        public override string EnglishName => "Crayon";

        /// <summary>
        /// Opens the panel before switching the controller on, and always reports success.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Sidebar.Open();
            SketchPlugin.Instance.Controller.Active = true;
            return Result.Success;
        }
    }
}
