using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;

namespace LanteVan;

/// Desktop snapshot + injector for Elmevex.
///
/// --focus | --frontmost
///   Snapshot the desktop. --frontmost is the cheap shape (foreground
///   window + process only; never touches UI Automation). --focus
///   adds the focused app's window title and the keyboard-focused field
///   (UI Automation). Always exits 0 with one JSON object on stdout.
///
/// --inject [--strategy auto|manual|clipboard] [--restore-clipboard]
///          [--no-restore-clipboard] [--target-app <exe>] [--elmevex-pid <pid>]
///          [--expect-host <host>]
///   Insert UTF-8 text (from stdin) into the keyboard-focused field.
///     manual    Only in composer‑rescue targets (Claude, Slack, Discord,
///               WhatsApp — Electron renderers that report no focused text
///               element). Otherwise {"ok":false,"strategy":"failed"}.
///     auto      Try direct ValuePattern injection first, fall back to
///               clipboard — but only after verifying the focused field can
///               take text. Composer‑rescue targets additionally probe for
///               the renderer's message composer when no editable element
///               exists yet.
///     clipboard Set the clipboard, paste with Ctrl+V, verify the field
///               actually gained the text (focused‑element length delta),
///               restore the clipboard. If verification can't run (no
///               exposed focused element), the paste is still attempted
///               and reported optimistically.
///   Before pasting, if --target-app is given the foreground process is
///   classified target / own (Elmevex at --elmevex-pid or an unknown overlay) /
///   other. A Elmevex-owned foreground means the overlay had keyboard focus;
///   the target window is raised and the focused element re-read.
///   {"ok":false, "error":"foreground app changed before paste"} only when a
///   different app is truly foreground. Keystrokes go out via SendInput —
///   which targets the keyboard-focused window no matter who called it.
///
/// ExcludeClipboardContentFromMonitorProcessing keeps the paste out of
/// clipboard history.
internal static class Program
{
    private static readonly HashSet<string> BrowserExes = new()
    {
        "chrome.exe", "msedge.exe", "brave.exe", "vivaldi.exe", "chromium.exe",
        "arc.exe", "opera.exe", "opera_gx.exe", "firefox.exe",
    };

    // These are the Electron renderers that report no focused UIA element
    // at all even while actively typing.
    private static readonly HashSet<string> ComposerRescueExes = new()
    {
        "claude.exe", "slack.exe", "discord.exe", "whatsapp.exe",
    };

    /// <summary>
    /// Cap on counted characters for paste verification. Longer fields are treated as unreadable.
    /// </summary>
    private const int MaxCountedChars = 200_000;

    /// <summary>
    /// UI Automation and the WPF clipboard both require a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: lantevan --focus | --inject ... | --frontmost");
                return 1;
            }

            switch (args[0])
            {
                case "--focus":
                    return RunFocus();
                case "--frontmost":
                    return RunFrontmost();
                case "--inject":
                    return RunInject(args);
                default:
                    Console.Error.WriteLine("unknown mode: " + args[0]);
                    return 1;
            }
        }
        catch (Exception ex)
        {
            // Any unhandled exception becomes exit code 1 with its message on stderr. The
            // JSON-producing modes otherwise always return 0.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // ---------------------------------------------------------------- frontmost

    private static int RunFrontmost()
    {
        var fg = ForegroundAppId();
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            frontmostApp = fg ?? "unknown",
            frontmostPid = ForegroundPid(),
        }));
        return 0;
    }

    private static uint ForegroundPid()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return 0;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    private static string? AppIdForPid(uint pid)
    {
        if (pid == 0) return null;
        try
        {
            using var proc = Process.GetProcessById((int)pid);
            return proc.ProcessName.ToLowerInvariant() + ".exe";
        }
        catch
        {
            return null;
        }
    }

    private static string? ForegroundAppId()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return null;
        try
        {
            using var proc = Process.GetProcessById((int)pid);
            return proc.ProcessName.ToLowerInvariant() + ".exe";
        }
        catch
        {
            return null;
        }
    }

    /// Best-effort: address-bar value from browser windows. Only reached for
    /// processes reporting as browsers. With multiple Edit controls the first
    /// found is taken.
    private static string? TryGetBrowserUrl(IntPtr hwnd, string? appId)
    {
        if (hwnd == IntPtr.Zero || appId is null || !BrowserExes.Contains(appId))
            return null;
        try
        {
            var windowEl = AutomationElement.FromHandle(hwnd);
            if (windowEl == null) return null;
            var edit = windowEl.FindFirst(
                TreeScope.Descendants,
                new PropertyCondition(
                    AutomationElement.ControlTypeProperty,
                    ControlType.Edit));
            if (edit == null) return null;
            if (!edit.TryGetCurrentPattern(ValuePattern.Pattern, out var p)) return null;
            var value = ((ValuePattern)p).Current.Value;
            // Only values that look like URLs are returned, so a focused search box with ordinary
            // text gives null.
            return LooksLikeUrl(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    internal static bool LooksLikeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Any whitespace disqualifies the value, so search phrases are never taken for URLs.
        foreach (var c in value) if (char.IsWhiteSpace(c)) return false;
        if (!Uri.TryCreate(
                value.Contains("://") ? value : "https://" + value,
                UriKind.Absolute,
                out var uri)) return false;
        // A host without a dot, such as "localhost", is rejected.
        return uri.Host.Contains('.');
    }

    // -------------------------------------------------------------------- focus

    private static int RunFocus()
    {
        var fgHwnd = NativeMethods.GetForegroundWindow();
        var appId = ForegroundAppId();
        var appName = ForegroundAppName(fgHwnd);
        var windowTitle = ForegroundWindowTitle(fgHwnd);
        var url = TryGetBrowserUrl(fgHwnd, appId);

        FocusedFieldInfo info = FocusedFieldInfo.Empty;
        double confidence = 0.0;
        try
        {
            var el = AutomationElement.FocusedElement;
            if (el != null)
                (info, confidence) = InspectElement(el);
        }
        catch
        {
            // Non-fatal: leave info Empty / confidence 0.0.
        }

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            frontmostApp = appId ?? "unknown",
            frontmostPid = ForegroundPid(),
            frontmostAppName = appName,
            frontmostWindowTitle = windowTitle,
            focusedField = (info.Editable || info.RoleKnown) ? info.ToJson() : null,
            accessibilityConfidence = confidence,
            browserUrl = url,
            privateCapture = appId is not null && BrowserExes.Contains(appId),
        }));
        return 0;
    }

    /// Human-readable process name (FileDescription) or process name.
    private static string ForegroundAppName(IntPtr hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        // A null window also yields pid 0 here, giving "".
        if (pid == 0) return "";
        try
        {
            using var proc = Process.GetProcessById((int)pid);
            // MainModule can throw for elevated or protected processes. That falls into the catch
            // and gives "".
            var desc = proc.MainModule?.FileVersionInfo?.FileDescription;
            return string.IsNullOrWhiteSpace(desc) ? proc.ProcessName : desc;
        }
        catch
        {
            return "";
        }
    }

    private static string? ForegroundWindowTitle(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        int len = NativeMethods.GetWindowTextLength(hwnd);
        // A zero length also covers failure, so the title is null rather than "".
        if (len == 0) return null;
        // Capacity includes room for the terminating null that GetWindowText writes.
        var sb = new StringBuilder(len + 1);
        NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
        var title = sb.ToString();
        return string.IsNullOrEmpty(title) ? null : title;
    }

    private static (FocusedFieldInfo, double) InspectElement(AutomationElement element)
    {
        ControlType? ct = null;
        try { ct = element.Current.ControlType; }
        catch { /* fall through with null → "unknown" */ }

        var role = MapRole(ct);

        Rect? bounds = null;
        try
        {
            var r = element.Current.BoundingRectangle;
            // A rectangle with infinite X is how UI Automation reports an element without
            // on-screen bounds, so it is dropped like an empty one.
            if (!r.IsEmpty && !double.IsInfinity(r.X))
                bounds = r;
        }
        catch
        {
            /* leave null */
        }

        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pv))
        {
            var vp = (ValuePattern)pv;
            bool editable;
            bool hasText;
            try
            {
                editable = !vp.Current.IsReadOnly;
                hasText = !string.IsNullOrEmpty(vp.Current.Value);
            }
            catch
            {
                editable = false;
                hasText = false;
            }
            // Confidence is 0.9 for an editable value field, 0.7 for a focusable text-pattern
            // element, and 0.3 for either when it is not editable.
            return (new FocusedFieldInfo(role, editable, hasText, bounds), editable ? 0.9 : 0.3);
        }

        if (element.TryGetCurrentPattern(TextPattern.Pattern, out var pt))
        {
            var tp = (TextPattern)pt;
            bool hasText = false;
            // Reading a single character is enough to know whether text exists without pulling the
            // whole document.
            try { hasText = tp.DocumentRange.GetText(1).Length > 0; }
            catch { /* leave false */ }
            bool editable = false;
            try { editable = element.Current.IsKeyboardFocusable; }
            catch { /* leave false */ }
            return (new FocusedFieldInfo(role, editable, hasText, bounds), editable ? 0.7 : 0.3);
        }

        // An element with neither pattern still reports its role, but with zero confidence.
        return (new FocusedFieldInfo(role, editable: false, hasExistingText: false, bounds), 0.0);
    }

    private static string MapRole(ControlType? ct)
    {
        if (ct == ControlType.Edit) return "textbox";
        if (ct == ControlType.Document) return "document";
        return "unknown";
    }

    // ------------------------------------------------------------------- inject

    private static int RunInject(string[] args)
    {
        // Parse flags.
        var strategy = "auto";
        bool restore = true;
        string? targetApp = null;
        uint elmevexPid = 0;
        string? expectHost = null;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--strategy":
                    if (i + 1 >= args.Length)
                    {
                        Console.Error.WriteLine("--strategy requires a value");
                        return 1;
                    }
                    strategy = args[++i];
                    break;
                case "--restore-clipboard":
                    restore = true;
                    break;
                case "--no-restore-clipboard":
                    restore = false;
                    break;
                case "--target-app":
                    if (i + 1 >= args.Length)
                    {
                        Console.Error.WriteLine("--target-app requires a value");
                        return 1;
                    }
                    targetApp = args[++i].ToLowerInvariant();
                    break;
                case "--elmevex-pid":
                    // A missing or non-numeric pid leaves 0, which disables the pid match in
                    // ClassifyFront.
                    if (i + 1 < args.Length && uint.TryParse(args[++i], out var pid))
                        elmevexPid = pid;
                    break;
                case "--expect-host":
                    // The expected host is lowercased to match HostOf.
                    if (i + 1 < args.Length)
                        expectHost = args[++i].ToLowerInvariant();
                    break;
                    // Unknown flags ignored for forward compatibility.
            }
        }

        // Read paste text from stdin as UTF-8 (avoids UTF-16 argv mangling).
        string text;
        using (var reader = new StreamReader(
                   Console.OpenStandardInput(),
                   Encoding.UTF8))
        {
            text = reader.ReadToEnd();
        }

        // Manual is allowed only for composer-rescue targets, and only once the focus is editable,
        // either already or after the rescue below succeeds.
        bool rescuable = strategy == "manual"
            && targetApp is not null
            && ComposerRescueExes.Contains(targetApp);

        // This early refusal omits the error and foreground fields that InjectFail adds.
        if (strategy == "manual" && !rescuable)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = false,
                strategy = "failed",
                restoredClipboard = true,
            }));
            return 0;
        }

        // Classify the foreground process before touching the focus: when
        // Elmevex's own window is in front, raise the target and re-read the
        // focus afterwards.
        var front = "target";
        bool activated = false;
        if (targetApp is not null)
        {
            front = ClassifyFront(targetApp, elmevexPid);
            if (front == "other")
                return InjectFail("foreground app changed before paste", front, activated);
            if (front == "own")
            {
                activated = BringToFront(targetApp);
                if (!activated)
                    return InjectFail("target app not in front", front, activated);
            }
            // Browser tab drift: the address bar names the capture-time host.
            // An unreadable URL lets the paste go ahead.
            if (expectHost is not null && BrowserExes.Contains(targetApp))
            {
                // The window read here is the one in front after any BringToFront, not the one
                // seen at classification.
                var host = HostOf(TryGetBrowserUrl(NativeMethods.GetForegroundWindow(), targetApp));
                // A missing or unparsable host lets the paste proceed. Only a readable host that
                // differs from the expected one blocks it.
                if (host is not null && host != expectHost)
                    return InjectFail("tab_changed", front, activated);
            }
        }

        bool rescued = false;
        // The rescue runs for any strategy on these targets, but only when the focused element is
        // not already editable. That way an existing focus is never moved.
        bool needsRescue = targetApp is not null && ComposerRescueExes.Contains(targetApp)
            && !FocusedIsEditable();
        if (needsRescue)
        {
            rescued = TryRescueComposer(NativeMethods.GetForegroundWindow());
        }

        // For manual, a failed rescue is final. A skipped one is not, as the focus was already
        // editable. Auto and clipboard carry on to the text-capability check.
        if (rescuable && needsRescue && !rescued)
            return InjectFail("no focused text field", front, activated);

        // This is checked after any raise or rescue, so it sees the focus as it will be at paste
        // time.
        if (!FocusLooksTextCapable())
            return InjectFail("no focused text field", front, activated);

        if (strategy != "clipboard")
        {
            if (TryDirectSet(text))
            {
                // A direct hit reports no pasted-length verification.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    ok = true,
                    strategy = "direct",
                    restoredClipboard = false,
                    frontmostApp = front,
                    activatedTarget = activated,
                    rescued,
                }));
                return 0;
            }
        }

        Console.WriteLine(JsonSerializer.Serialize(
            TryClipboardPaste(text, restore, front, activated, rescued)));
        return 0;
    }

    /// <summary>
    /// Failures still exit 0. The outcome is carried only in the JSON.
    /// </summary>
    private static int InjectFail(string error, string front, bool activated)
    {
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            ok = false,
            strategy = "failed",
            restoredClipboard = true,
            error,
            frontmostApp = front,
            activatedTarget = activated,
        }));
        return 0;
    }

    internal static string? HostOf(string? url)
    {
        if (url is null) return null;
        // Same scheme defaulting as LooksLikeUrl, so a bare address-bar host compares against
        // --expect-host.
        if (!Uri.TryCreate(
                url.Contains("://") ? url : "https://" + url,
                UriKind.Absolute,
                out var uri))
            return null;
        return uri.Host.ToLowerInvariant();
    }

    /// Classify the foreground process against the capture-time target.
    private static string ClassifyFront(string targetApp, uint elmevexPid)
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        // With no foreground window, the state is treated like our own overlay being in front.
        // That path then tries to raise the target instead of refusing.
        if (hwnd == IntPtr.Zero) return "own";
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint fgPid);
        var fgAppId = AppIdForPid(fgPid);
        // Both sides are lowercased "name.exe" strings. --target-app is lowercased during parsing
        // so the two compare equal.
        if (fgAppId == targetApp) return "target";
        // An unresolvable foreground process counts as "own", not "other". The paste then raises
        // the target rather than failing.
        if (fgAppId is null || (elmevexPid != 0 && fgPid == elmevexPid)) return "own";
        return "other";
    }

    /// Raise the first visible, unowned, titled window whose process
    /// exe is targetApp, then verify the foreground actually flipped.
    private static bool BringToFront(string targetApp)
    {
        IntPtr found = IntPtr.Zero;
        var exeByPid = new Dictionary<uint, string?>();
        // exeByPid caches one process lookup per pid. Processes that cannot be resolved are cached
        // as null and never match.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            // Invisible, owned and untitled windows are skipped. The first match in Z-order that
            // passes is the one raised.
            if (!NativeMethods.IsWindowVisible(hwnd)) return true;
            // An owned window (popup/dialog/tooltip) must never be raised
            // ahead of the app's main window.
            if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != IntPtr.Zero)
                return true;
            if (NativeMethods.GetWindowTextLength(hwnd) == 0) return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            if (!exeByPid.TryGetValue(pid, out var exe))
            {
                exe = AppIdForPid(pid);
                exeByPid[pid] = exe;
            }
            if (exe != targetApp) return true;
            found = hwnd;
            return false;  // stop enumeration
        }, IntPtr.Zero);

        if (found == IntPtr.Zero) return false;
        // A minimized window is restored first. Raising it alone would leave it iconic, with no
        // field to receive focus.
        if (NativeMethods.IsIconic(found))
            NativeMethods.ShowWindow(found, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(found);
        // Checkpoints are cumulative times after SetForegroundWindow, so the sleeps are 50, 100,
        // 150 and 200 ms. The foreground is re-checked at each one and the wait gives up after 500
        // ms in total.
        var checkpoints = new[] { 50, 150, 300, 500 };
        int elapsed = 0;
        foreach (var checkpoint in checkpoints)
        {
            Thread.Sleep(checkpoint - elapsed);
            elapsed = checkpoint;
            if (ForegroundAppId() == targetApp) return true;
        }
        return false;
    }

    private static bool IsEditableElement(AutomationElement element)
    {
        try
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pv))
            {
                var vp = (ValuePattern)pv;
                return !vp.Current.IsReadOnly;
            }
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out _))
                return element.Current.IsKeyboardFocusable;
        }
        catch
        {
            return false;
        }
        return false;
    }

    private static bool FocusedIsEditable()
    {
        try
        {
            var el = AutomationElement.FocusedElement;
            return el != null && IsEditableElement(el);
        }
        catch
        {
            return false;
        }
    }

    /// Structural control types the composer-rescue walk never descends into.
    private static readonly HashSet<ControlType> RescueSkipTypes = new()
    {
        ControlType.Text, ControlType.Image, ControlType.Button,
        ControlType.MenuBar, ControlType.Menu, ControlType.MenuItem,
        ControlType.ToolBar, ControlType.ScrollBar, ControlType.Hyperlink,
        ControlType.CheckBox, ControlType.RadioButton, ControlType.Slider,
    };

    /// Composer rescue: re-walk the front window's UIA tree for the editable
    /// descendant with the largest bounding area and ask it to take focus,
    /// so Electron composers (Slack, Discord, WhatsApp) that don't advertise
    /// a focused element get a real focus shot before the clipboard fallback.
    ///
    /// Breadth-first walk gated on control type: only Edit/Document nodes get
    /// the pattern probes, and the structural types in RescueSkipTypes are
    /// never descended; unrecognized types are still descended. Budget caps
    /// on nodes (2500) and wall-clock (400 ms).
    private static bool TryRescueComposer(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            if (root == null) return false;

            var walker = TreeWalker.ControlViewWalker;
            var queue = new Queue<AutomationElement>();
            queue.Enqueue(root);
            var sw = Stopwatch.StartNew();
            int nodesVisited = 0;
            AutomationElement? best = null;
            double bestArea = -1;

            while (queue.Count > 0
                && nodesVisited < 2500
                && sw.ElapsedMilliseconds < 400)
            {
                var node = queue.Dequeue();
                nodesVisited++;

                ControlType? nodeCt = null;
                try { nodeCt = node.Current.ControlType; }
                catch { /* leave null */ }

                // Only Edit and Document nodes are probed for editability. An editable one is
                // never descended, so nested editors inside it are not considered.
                if (nodeCt == ControlType.Edit || nodeCt == ControlType.Document)
                {
                    if (IsEditableElement(node))
                    {
                        try
                        {
                            if (!node.Current.IsOffscreen && node.Current.IsEnabled)
                            {
                                var r = node.Current.BoundingRectangle;
                                double area = r.IsEmpty ? 0 : r.Width * r.Height;
                                // The largest visible, enabled editable node wins. An empty
                                // rectangle counts as area 0, which still beats the initial -1.
                                if (area > bestArea)
                                {
                                    bestArea = area;
                                    best = node;
                                }
                            }
                        }
                        catch { continue; }
                        continue;
                    }
                }
                else if (nodeCt != null && RescueSkipTypes.Contains(nodeCt))
                {
                    continue;
                }

                try
                {
                    var child = walker.GetFirstChild(node);
                    while (child != null)
                    {
                        queue.Enqueue(child);
                        child = walker.GetNextSibling(child);
                    }
                }
                catch { /* keep walking */ }
            }

            // SetFocus is asked only of the best candidate. Success is judged by re-reading the
            // focus, not by the call itself.
            if (best is null) return false;
            best.SetFocus();
            // Let the composer's focus handlers settle before probing it.
            Thread.Sleep(80);
            return FocusedIsEditable();
        }
        catch
        {
            return false;
        }
    }

    private static int? FocusedTextLength()
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element == null) return null;
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pv))
            {
                var value = ((ValuePattern)pv).Current.Value;
                // Values at or above the cap come back as unreadable rather than as a length. This
                // keeps large fields from being compared, and the paste then goes unverified.
                if (value == null || value.Length >= MaxCountedChars) return null;
                return value.Length;
            }
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var pt))
            {
                var count = ((TextPattern)pt)
                    .DocumentRange.GetText(MaxCountedChars).Length;
                return count < MaxCountedChars ? count : null;
            }
        }
        catch
        {
            /* unreadable */
        }
        return null;
    }

    /// Whether the keyboard-focused element would actually sink a paste.
    /// The explorer exclusion is probed against the focused element's owning
    /// process, never the foreground process.
    private static bool FocusLooksTextCapable()
    {
        try
        {
            var el = AutomationElement.FocusedElement;
            if (el == null) return false;
            string processName = "";
            try
            {
                using var proc = Process.GetProcessById(el.Current.ProcessId);
                // Process names come without ".exe", so the comparison is against "explorer".
                processName = proc.ProcessName.ToLowerInvariant();
            }
            catch
            {
                // Failing open here and below means an unreadable owner never blocks a paste. Only
                // an explorer-owned focus that is not an Edit control is refused.
                return true;  // can't resolve owner — don't block injection
            }
            if (processName != "explorer") return true;
            // Explorer-owned focus only counts when it is an Edit control.
            return el.Current.ControlType == ControlType.Edit;
        }
        catch
        {
            return true;
        }
    }

    private static bool TryDirectSet(string text)
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element == null) return false;
            if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out var p))
                return false;
            var vp = (ValuePattern)p;
            if (vp.Current.IsReadOnly) return false;
            // Direct set only goes into an empty field. SetValue replaces the whole value, so a
            // field that already has text goes to the clipboard paste, which inserts instead.
            if (!string.IsNullOrEmpty(vp.Current.Value)) return false;
            vp.SetValue(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static object TryClipboardPaste(string text, bool restoreClipboard,
        string front, bool activated, bool rescued)
    {
        string? prevText = null;
        bool hadPrevText = false;
        int? before = null;
        try
        {
            before = FocusedTextLength();

            if (restoreClipboard)
                (hadPrevText, prevText) = TryGetClipboardText();

            if (!TrySetClipboardText(text, excludeFromHistory: true))
                return new { ok = false, strategy = "failed",
                    restoredClipboard = true, error = "clipboard set failed" };
            // The short pause lets the new clipboard contents settle before the keystrokes arrive.
            // Without it, the target could paste whatever was on the clipboard before.
            Thread.Sleep(50);

            bool pasteSent = SendCtrlV();
            // The clipboard is restored right after this wait. If the target reads the clipboard
            // later than 150 ms, it would paste the restored contents instead.
            Thread.Sleep(150);

            // Restoring happens before the SendInput result is checked. The user's clipboard is
            // therefore put back even when the keystrokes were not delivered.
            if (restoreClipboard)
            {
                // When the clipboard held no text, or could not be read, it is cleared rather than
                // refilled. A clipboard that held only non-text formats ends up empty.
                if (hadPrevText) TrySetClipboardText(prevText ?? "", excludeFromHistory: false);
                else TryClearClipboard();
            }

            if (!pasteSent)
                return new { ok = false, strategy = "failed",
                    restoredClipboard = true,
                    error = "SendInput did not deliver the paste keystrokes",
                    frontmostApp = front, activatedTarget = activated, rescued };

            // Verify the field actually changed. Poll briefly — some apps
            // commit the paste a beat after the keystroke.
            bool? verified = null;
            int? after = null;
            // Verification needs a readable length from before the paste. When that is null,
            // verified stays null and the paste is reported as ok.
            if (before != null)
            {
                // Up to three reads, 150 ms apart. Any change in length counts as success, in
                // either direction.
                for (int i = 0; i < 3; i++)
                {
                    after = FocusedTextLength();
                    if (after != null && after != before)
                    {
                        verified = true;
                        break;
                    }
                    Thread.Sleep(150);
                }
                // False is reported only when the last read gave a length and it never differed
                // from the one before the paste. A final unreadable read leaves verified null.
                if (verified is null && after != null) verified = false;
            }

            // A verified no-op reports failure so the caller can take its
            // fallback.
            if (verified == false)
                return new { ok = false, strategy = "failed",
                    restoredClipboard = true,
                    error = "paste missed (verified)",
                    frontmostApp = front, activatedTarget = activated,
                    rescued, beforeLength = before, afterLength = after, verified };

            return new
            {
                ok = true,
                strategy = "clipboard",
                restoredClipboard = false,
                frontmostApp = front,
                activatedTarget = activated,
                rescued,
                beforeLength = before,
                afterLength = after,
                verified,
            };
        }
        catch (Exception ex)
        {
            return new
            {
                ok = false,
                strategy = "failed",
                restoredClipboard = true,
                error = ex.Message,
            };
        }
    }

    /// Read the clipboard's Unicode text via the .NET WPF API. Returns
    /// (hadText, value); hadText is false when there is no text format —
    /// the caller then clears after pasting instead of "restoring" an
    /// empty string.
    private static (bool hadText, string? value) TryGetClipboardText()
    {
        // Opening the clipboard can fail while another process holds it, so each access retries up
        // to three times with 30 ms between tries.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                    return (true, System.Windows.Clipboard.GetText());
                return (false, null);  // clipboard verified empty/other
            }
            catch
            {
                Thread.Sleep(30);
            }
        }
        // After three failed reads this looks the same as "no text". With restore on, the
        // clipboard is then cleared afterwards.
        return (false, null);  // couldn't verify — treat as empty
    }

    /// Set clipboard text via the .NET WPF API, never Win32 OpenClipboard.
    /// A memory stream carrying Int32 0 disqualifies the copy from Win+V
    /// cloud sync and clipboard history.
    private static bool TrySetClipboardText(string text, bool excludeFromHistory)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (excludeFromHistory)
                {
                    var dataObj = new System.Windows.DataObject();
                    // The text format plus three 4-byte zero streams make up the whole data
                    // object. No other formats are offered to the target.
                    dataObj.SetData(System.Windows.DataFormats.UnicodeText, text);
                    var zeroBytes = BitConverter.GetBytes(0);
                    dataObj.SetData("CanIncludeInClipboardHistory", new MemoryStream(zeroBytes));
                    dataObj.SetData("CanUploadToCloudClipboard", new MemoryStream(zeroBytes));
                    dataObj.SetData(
                        "ExcludeClipboardContentFromMonitorProcessing",
                        new MemoryStream(zeroBytes));
                    // copy:true keeps the content on the clipboard after this
                    // short-lived process exits.
                    System.Windows.Clipboard.SetDataObject(dataObj, copy: true);
                }
                else
                {
                    // Restoring uses plain SetText, without exclusion, so the user's own text
                    // keeps its usual history behaviour.
                    System.Windows.Clipboard.SetText(text);
                }
                return true;
            }
            catch
            {
                Thread.Sleep(30);
            }
        }
        return false;
    }

    private static void TryClearClipboard()
    {
        try
        {
            System.Windows.Clipboard.Clear();
        }
        catch
        {
            /* best effort */
        }
    }

    private static bool SendCtrlV()
    {
        var inputs = new NativeMethods.INPUT[]
        {
            NativeMethods.KeyDown(NativeMethods.VK_CONTROL),
            NativeMethods.KeyDown(NativeMethods.VK_V),
            NativeMethods.KeyUp(NativeMethods.VK_V),
            NativeMethods.KeyUp(NativeMethods.VK_CONTROL),
        };
        // cbSize must equal the marshalled INPUT size, or SendInput rejects the whole batch.
        uint sent = NativeMethods.SendInput(
            (uint)inputs.Length,
            inputs,
            Marshal.SizeOf(typeof(NativeMethods.INPUT)));
        // A partial send counts as failure. Keys already sent, such as Ctrl down, are not released
        // here.
        return sent == inputs.Length;
    }
}

/// UI Automation snapshot of the keyboard-focused element.
readonly struct FocusedFieldInfo
{
    public string Role { get; }
    public bool Editable { get; }
    public bool HasExistingText { get; }
    public Rect? Bounds { get; }

    public FocusedFieldInfo(string role, bool editable, bool hasExistingText, Rect? bounds)
    {
        Role = role;
        Editable = editable;
        HasExistingText = hasExistingText;
        Bounds = bounds;
    }

    public static FocusedFieldInfo Empty
        => new("unknown", false, false, null);

    public bool RoleKnown => Role != "unknown";

    public object ToJson() => new
    {
        role = Role,
        editable = Editable,
        hasExistingText = HasExistingText,
        bounds = Bounds is { } b
            ? new { x = b.X, y = b.Y, width = b.Width, height = b.Height }
            : null,
    };
}
