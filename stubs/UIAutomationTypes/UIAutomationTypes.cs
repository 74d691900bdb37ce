// Stand-in for Windows' UIAutomationTypes assembly, not the real one: only the identifiers that the
// two programs use, so that they run where Windows' UI Automation is absent.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation {
	public class AutomationIdentifier {
		internal AutomationIdentifier(string name) { ProgrammaticName = name; }
		public string ProgrammaticName { get; private set; }
	}

	public class AutomationProperty : AutomationIdentifier {
		internal AutomationProperty(string name) : base(name) { }
	}

	public class AutomationPattern : AutomationIdentifier {
		internal AutomationPattern(string name) : base(name) { }
	}

	public class ControlType : AutomationIdentifier {
		private ControlType(string name) : base(name) { }
		public static readonly ControlType Button = new ControlType("Button"), ComboBox = new ControlType("ComboBox"),
			Document = new ControlType("Document"), Tab = new ControlType("Tab"), TabItem = new ControlType("TabItem");
	}

	public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7, Parent = 8, Ancestors = 16 }
}
