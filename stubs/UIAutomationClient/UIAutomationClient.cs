// Stand-in for Windows' UIAutomationClient assembly, not the real one: only the members that the two
// programs call. The tree comes from the desktop file named by STUB_DESKTOP (see the README); a
// window's text and visibility are read and set through the user32 stand-in, so both see one state.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Automation {
	internal sealed class Node {
		public int Handle; public string Class, Flags, Type, AutomationId, Text; public Rect Bounds;
		public Node Parent; public List<Node> Children = new List<Node>();
		public bool Window { get { return Has('w'); } }
		public bool Has(char flag) { return Flags.IndexOf(flag) >= 0; }
	}

	public sealed class AutomationElement {
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int count);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SetWindowTextW(IntPtr hwnd, string text);
		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(IntPtr hwnd);

		public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("ControlType"),
			AutomationIdProperty = new AutomationProperty("AutomationId"), BoundingRectangleProperty = new AutomationProperty("BoundingRectangle"),
			IsEnabledProperty = new AutomationProperty("IsEnabled"), IsOffscreenProperty = new AutomationProperty("IsOffscreen"),
			IsInvokePatternAvailableProperty = new AutomationProperty("IsInvokePatternAvailable");
		private static Dictionary<int, Node> desktop;
		internal readonly Node Node;

		private AutomationElement(Node node) { Node = node; }
		internal static AutomationElement Of(Node node) { return node == null ? null : new AutomationElement(node); }
		public override bool Equals(object other) { return other is AutomationElement && ((AutomationElement)other).Node == Node; }
		public override int GetHashCode() { return Node.Handle; }
		public static bool operator ==(AutomationElement left, AutomationElement right) { return Equals(left, right); }
		public static bool operator !=(AutomationElement left, AutomationElement right) { return !Equals(left, right); }

		// Lines of 12 tab-separated fields, a parent's line before its children's; others are skipped.
		private static Dictionary<int, Node> Desktop() {
			if (desktop != null) return desktop;
			Dictionary<int, Node> nodes = new Dictionary<int, Node>();
			foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("STUB_DESKTOP") ?? "", Encoding.UTF8)) {
				string[] field = line.Split(new[] { '\t' }, 12);
				if (field.Length < 12 || line.StartsWith("#")) continue;
				string[] r = field[6].Split(',');
				Node node = new Node { Handle = int.Parse(field[0]), Class = field[3], Flags = field[5], Type = field[9], AutomationId = field[10], Text = field[11],
					Bounds = r.Length < 4 ? Rect.Empty : new Rect(new Point(double.Parse(r[0]), double.Parse(r[1])), new Point(double.Parse(r[2]), double.Parse(r[3]))) };
				nodes[node.Handle] = node;
				if (nodes.TryGetValue(int.Parse(field[1]), out node.Parent)) node.Parent.Children.Add(node);
			}
			return desktop = nodes;
		}

		public static AutomationElement FromHandle(IntPtr hwnd) {
			Node node;
			if (!Desktop().TryGetValue(hwnd.ToInt32(), out node) || !node.Window) throw new ArgumentException("Not a window");
			return new AutomationElement(node);
		}

		/// <summary>
		/// Cached reads live values, the same as Current, whereas the real library throws
		/// InvalidOperationException for a property that was not in the cache request.
		/// </summary>
		public AutomationElementInformation Cached { get { return new AutomationElementInformation(this); } }
		public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }
		/// <summary>
		/// The request is ignored here and the same element comes back, so "cached" values stay
		/// live. The real GetUpdatedCache returns a new element holding a snapshot of the requested
		/// properties.
		/// </summary>
		public AutomationElement GetUpdatedCache(CacheRequest request) { return this; }
		public object GetCachedPropertyValue(AutomationProperty property) { return Get(property); }

		/// <summary>
		/// Every element yields a ValuePattern in this stub, while the real library throws unless
		/// the element supports the pattern.
		/// </summary>
		public object GetCurrentPattern(AutomationPattern pattern) {
			if (pattern != ValuePattern.Pattern) throw new InvalidOperationException("Pattern not supported");
			return new ValuePattern(this);
		}

		public AutomationElementCollection FindAll(TreeScope scope, Condition condition) {
			List<AutomationElement> found = new List<AutomationElement>();
			if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) found.Add(this);
			if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0) Find(Node, (scope & TreeScope.Descendants) != 0, condition, found);
			return new AutomationElementCollection(found);
		}

		private static void Find(Node node, bool deep, Condition condition, List<AutomationElement> found) {
			foreach (Node child in node.Children) {
				AutomationElement element = new AutomationElement(child);
				if (condition.Matches(element)) found.Add(element);
				if (deep) Find(child, deep, condition, found);
			}
		}

		internal object Get(AutomationProperty property) {
			switch (property.ProgrammaticName) {
				case "ControlType": return (ControlType)typeof(ControlType).GetField(Node.Type)?.GetValue(null);
				case "AutomationId": return Node.AutomationId;
				case "BoundingRectangle": return Node.Bounds;
				case "IsEnabled": return Node.Has('e');
				case "IsOffscreen": return Node.Has('o') || Node.Window && !IsWindowVisible(new IntPtr(Node.Handle));
				case "IsInvokePatternAvailable": return Node.Has('i');
				case "IsSelected": return Node.Has('s');
			}
			throw new ArgumentException("Property not supported");
		}

		internal string Text {
			get {
				if (!Node.Window) return Node.Text;
				StringBuilder text = new StringBuilder(4096); GetWindowTextW(new IntPtr(Node.Handle), text, text.Capacity);
				return text.ToString();
			}
			set { if (Node.Window) SetWindowTextW(new IntPtr(Node.Handle), value); else Node.Text = value; }
		}

		public struct AutomationElementInformation {
			private readonly AutomationElement element;
			internal AutomationElementInformation(AutomationElement element) { this.element = element; }
			public ControlType ControlType { get { return (ControlType)element.Get(ControlTypeProperty); } }
			public string AutomationId { get { return (string)element.Get(AutomationIdProperty); } }
			public Rect BoundingRectangle { get { return (Rect)element.Get(BoundingRectangleProperty); } }
			public bool IsEnabled { get { return (bool)element.Get(IsEnabledProperty); } }
			public bool IsOffscreen { get { return (bool)element.Get(IsOffscreenProperty); } }
			public string Name { get { return element.Text; } }
			public string ClassName { get { return element.Node.Class; } }
			public int NativeWindowHandle { get { return element.Node.Window ? element.Node.Handle : 0; } }
		}
	}

	public sealed class AutomationElementCollection {
		private readonly List<AutomationElement> elements;
		internal AutomationElementCollection(List<AutomationElement> elements) { this.elements = elements; }
		public int Count { get { return elements.Count; } }
		public AutomationElement this[int index] { get { return elements[index]; } }
	}

	public sealed class CacheRequest {
		public TreeScope TreeScope { get; set; }
		/// <summary>
		/// Add records nothing in this stub, so the requested properties have no effect.
		/// </summary>
		public void Add(AutomationProperty property) { }
	}

	public sealed class TreeWalker {
		/// <summary>
		/// This ControlViewWalker walks every node of the desktop file without dropping raw-view
		/// elements, and the cache requests passed to it are ignored.
		/// </summary>
		public static readonly TreeWalker ControlViewWalker = new TreeWalker();
		private TreeWalker() { }
		public AutomationElement GetParent(AutomationElement element) { return AutomationElement.Of(element.Node.Parent); }
		public AutomationElement GetFirstChild(AutomationElement element, CacheRequest request) {
			return element.Node.Children.Count > 0 ? AutomationElement.Of(element.Node.Children[0]) : null;
		}
		public AutomationElement GetNextSibling(AutomationElement element, CacheRequest request) {
			if (element.Node.Parent == null) return null;
			List<Node> siblings = element.Node.Parent.Children;
			int next = siblings.IndexOf(element.Node) + 1;
			return next < siblings.Count ? AutomationElement.Of(siblings[next]) : null;
		}
	}

	public abstract class Condition {
		internal abstract bool Matches(AutomationElement element);
	}

	public class AndCondition : Condition {
		private readonly Condition[] conditions;
		public AndCondition(params Condition[] conditions) { this.conditions = conditions; }
		internal override bool Matches(AutomationElement element) { return Array.TrueForAll(conditions, c => c.Matches(element)); }
	}

	public class PropertyCondition : Condition {
		private readonly AutomationProperty property; private readonly object value;
		public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
		internal override bool Matches(AutomationElement element) { return Equals(element.Get(property), value); }
	}

	public sealed class SelectionItemPattern {
		public static readonly AutomationProperty IsSelectedProperty = new AutomationProperty("IsSelected");
		private SelectionItemPattern() { }
	}

	public sealed class ValuePattern {
		public static readonly AutomationPattern Pattern = new AutomationPattern("Value");
		private readonly AutomationElement element;
		internal ValuePattern(AutomationElement element) { this.element = element; }
		public ValuePatternInformation Current { get { return new ValuePatternInformation(element); } }

		public void SetValue(string value) {
			// Only the read-only flag is checked here. The real SetValue also throws
			// ElementNotEnabledException for a disabled element.
			if (Current.IsReadOnly) throw new InvalidOperationException("Value is read-only");
			element.Text = value;
		}

		public struct ValuePatternInformation {
			private readonly AutomationElement element;
			internal ValuePatternInformation(AutomationElement element) { this.element = element; }
			public string Value { get { return element.Text; } }
			public bool IsReadOnly { get { return element.Node.Has('r'); } }
		}
	}
}
