/*
 * Decides whether a top-level window owned by a given process shows a document tab strip, by
 * walking its UI Automation control view breadth-first and gathering evidence for each Tab control
 * it meets. Main parses the window handle, process id, request id and output path, then runs
 * Inspect under an 8-second kill timer and writes "requestId|hwnd|pid|result" to the output path.
 * Inspect returns 1 when any strip passes IsDocumentStrip, 0 when the walk finished without one,
 * and -1 when the window check fails, automation throws, or the walk was cut short with no match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

/// <summary>
/// Evidence for one Tab control. Top is relative to the window's top edge, Items counts enabled
/// on-screen TabItems and Selected counts those reporting selected.
/// </summary>
public sealed class TabEvidence {
	public bool Ribbon, InsideDocument, Enabled, Offscreen, SelectedClose;
	public int Items, Selected;
	public double Top, Width, Height;
}

public static class TabDetector {
	[StructLayout(LayoutKind.Sequential)]
	private struct PointNative { public int X; public int Y; }
	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
	[DllImport("user32.dll")]
	private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(IntPtr hwnd);
	[DllImport("user32.dll")]
	private static extern uint GetDpiForWindow(IntPtr hwnd);
	[DllImport("user32.dll")]
	private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
	[DllImport("user32.dll")]
	private static extern bool ClientToScreen(IntPtr hwnd, ref PointNative point);

	/// <summary>
	/// Size limits grow with DPI: at scale 1.5 the strip needs width at least 120, height in (0,
	/// 72] and width at least twice height. A selected-tab close button is enough; otherwise Top
	/// must lie between -4*scale and max(16*scale, clientTop - 4*scale), so with clientTop 31 at
	/// scale 1 that is -4 to 27.
	/// </summary>
	public static bool IsDocumentStrip(TabEvidence tab, double scale, double clientTop) {
		if (tab.Ribbon || tab.InsideDocument || !tab.Enabled || tab.Offscreen || tab.Items < 1 || tab.Selected != 1) return false;
		if (tab.Width < 80 * scale || tab.Height <= 0 || tab.Height > 48 * scale || tab.Width < tab.Height * 2) return false;
		return tab.SelectedClose || tab.Top >= -4 * scale && tab.Top <= Math.Max(16 * scale, clientTop - 4 * scale);
	}

	/// <summary>
	/// Only the button's centre must fall inside the header, e.g. header (0,0,100,30) and button
	/// (80,5,16,16) give centre (88,13), which is inside.
	/// </summary>
	public static bool CloseInsideHeader(Rect header, Rect button) {
		return !header.IsEmpty && !button.IsEmpty && button.Width > 0 && button.Height > 0
		&& header.Contains(new Point(button.Left + button.Width / 2, button.Top + button.Height / 2));
	}

	/// <summary>
	/// Flag 2 is GA_ROOT, so the handle must be its own root, i.e. a top-level window, besides
	/// being visible and owned by the expected process.
	/// </summary>
	private static bool SameWindow(IntPtr hwnd, uint expectedPid) {
		uint pid; GetWindowThreadProcessId(hwnd, out pid);
		return pid == expectedPid && GetAncestor(hwnd, 2) == hwnd && IsWindowVisible(hwnd);
	}

	public static int Inspect(IntPtr hwnd, uint expectedPid) {
		if (!SameWindow(hwnd, expectedPid)) return -1;
		// -4 is the per-monitor v2 awareness context, so bounding rectangles and ClientToScreen
		// come back in physical pixels matching the scale from GetDpiForWindow; older systems
		// lacking the entry point keep the default.
		try { SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
		Stopwatch stopwatch = Stopwatch.StartNew();
		List<TabEvidence> strips = new List<TabEvidence>();
		bool complete = true; double scale = 1, clientTop = 0; uint dpi;
		try { dpi = GetDpiForWindow(hwnd); if (dpi != 0) scale = dpi / 96.0; } catch (EntryPointNotFoundException) { }
		try {
			// Every walker call below passes this request, so each child arrives with these
			// properties already cached.
			CacheRequest request = new CacheRequest(); request.TreeScope = TreeScope.Element;
			foreach (AutomationProperty property in new AutomationProperty[] { AutomationElement.ControlTypeProperty,
				AutomationElement.AutomationIdProperty, AutomationElement.BoundingRectangleProperty,
				AutomationElement.IsEnabledProperty, AutomationElement.IsOffscreenProperty,
				AutomationElement.IsInvokePatternAvailableProperty, SelectionItemPattern.IsSelectedProperty })
				request.Add(property);
			AutomationElement root = AutomationElement.FromHandle(hwnd).GetUpdatedCache(request);
			Rect window = root.Cached.BoundingRectangle; if (window.IsEmpty) return -1;
			// Client origin (0,0) mapped to screen gives the distance from the window top to the
			// client area, roughly the caption height.
			PointNative point = new PointNative(); if (ClientToScreen(hwnd, ref point)) clientTop = point.Y - window.Top;
			Queue<Entry> pending = new Queue<Entry>();
			pending.Enqueue(new Entry{ Element = root });
			TreeWalker walker = TreeWalker.ControlViewWalker;
			int inspected = 0;
			while (pending.Count > 0) {
				// Budget of 1000 elements or 4 seconds; hitting it marks the result incomplete.
				if (++inspected > 1000 || stopwatch.ElapsedMilliseconds > 4000) { complete = false; break; }
				Entry entry = pending.Dequeue();
				try {
					AutomationElement element = entry.Element;
					AutomationElement.AutomationElementInformation info = element.Cached;
					ControlType type = info.ControlType;
					// Continuing here skips enqueuing children, so tabs inside document content
					// are never collected.
					if (type == ControlType.Document) continue;
					// Ribbon status is inherited from any ancestor whose id or name mentions
					// ribbon.
					bool ribbon = entry.Ribbon || (info.AutomationId ?? "").IndexOf("ribbon", StringComparison.OrdinalIgnoreCase) >= 0;
					TabEvidence strip = entry.Strip;
					bool selected = entry.SelectedItem; Rect selectedRect = entry.SelectedRect;
					if (type == ControlType.Tab) {
						string name = element.Current.Name ?? ""; ribbon |= name.IndexOf("ribbon", StringComparison.OrdinalIgnoreCase) >= 0;
						Rect r = info.BoundingRectangle;
						strip = new TabEvidence { Ribbon = ribbon, Enabled = info.IsEnabled, Offscreen = info.IsOffscreen,
							Top = r.IsEmpty ? double.PositiveInfinity : r.Top - window.Top, Width = r.IsEmpty ? 0 : r.Width, Height = r.IsEmpty ? 0 : r.Height };
						// Resetting the selection context makes items and buttons belong to their
						// nearest Tab ancestor.
						strips.Add(strip); selected = false; selectedRect = Rect.Empty;
					}
					if (type == ControlType.TabItem) {
						selected = false;
						if (strip != null && info.IsEnabled && !info.IsOffscreen) {
							strip.Items++;
							object value = element.GetCachedPropertyValue(SelectionItemPattern.IsSelectedProperty);
							selected = value is bool && (bool)value;
							if (selected) { strip.Selected++; selectedRect = info.BoundingRectangle; }
						}
					}
					// A button counts only under a selected item of the current strip, with its
					// centre inside that item's rectangle; the name may match the word close or
					// either of two other listed words.
					if (type == ControlType.Button && strip != null && selected && info.IsEnabled && !info.IsOffscreen && CloseInsideHeader(selectedRect, info.BoundingRectangle)) {
						object invoke = element.GetCachedPropertyValue(AutomationElement.IsInvokePatternAvailableProperty);
						if (invoke is bool && (bool)invoke) {
							string name = element.Current.Name ?? "", id = info.AutomationId ?? "";
							if (Regex.IsMatch(name, @"\bclose\b|סגור|סגירה", RegexOptions.IgnoreCase) || id.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0)
								strip.SelectedClose = true;
						}
					}
					// Subtrees deeper than 24 levels are not explored and the result is marked
					// incomplete.
					if (entry.Depth >= 24) { complete = false; continue; }
					AutomationElement child = walker.GetFirstChild(element, request);
					while (child != null) {
						// Counting queued entries against the budget keeps the queue from growing
						// past 1000.
						if (pending.Count + inspected >= 1000 || stopwatch.ElapsedMilliseconds > 4000) { complete = false; break; }
						pending.Enqueue(new Entry{ Element = child, Strip = strip, Ribbon = ribbon, SelectedItem = selected, SelectedRect = selectedRect, Depth = entry.Depth + 1 });
						child = walker.GetNextSibling(child, request);
					}
				} catch (Exception) { complete = false; }
			}
		} catch (Exception) { return -1; }
		// Rechecked after the walk, since the window may have closed or its handle been reused
		// meanwhile.
		if (!SameWindow(hwnd, expectedPid)) return -1;
		foreach (TabEvidence strip in strips) if (IsDocumentStrip(strip, scale, clientTop)) return 1;
		return complete ? 0 : -1;
	}

	private sealed class Entry {
		public AutomationElement Element; public TabEvidence Strip; public bool Ribbon, SelectedItem;
		public Rect SelectedRect; public int Depth;
	}
	/// <summary>
	/// Exit code 2 means bad arguments, 3 a failed write, 0 a written result.
	/// </summary>
	[MTAThread] public static int Main(string[] args) {
		if (args.Length != 4) return 2;
		long hwndValue, requestId; uint pid;
		if (!long.TryParse(args[0], out hwndValue) || !uint.TryParse(args[1], out pid) || !long.TryParse(args[2], out requestId)) return 2;
		// Kills the process after 8 seconds even if automation calls hang.
		Timer timer = new Timer(delegate { Process.GetCurrentProcess().Kill(); }, null, 8000, Timeout.Infinite);
		try {
			int result = Inspect(new IntPtr(hwndValue), pid);
			try {
				string text = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", requestId, hwndValue, pid, result);
				// Writing a temporary file and then moving it means the output path never holds a
				// partial line; if the target already exists the move throws and 3 is returned.
				File.WriteAllText(args[3] + ".tmp", text); File.Move(args[3] + ".tmp", args[3]);
				return 0;
			} catch (Exception) { return 3; }
		} finally { if (timer != null) timer.Dispose(); }
	}
}
