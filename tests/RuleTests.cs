using System;
using System.Threading;
using System.Windows;
using Xunit;

public class TabRuleTests {
	/// <summary>
	/// This baseline passes at scale 1 with client top 30: enabled, three items, one selected, 200
	/// wide by 30 high at top 0.
	/// </summary>
	static TabEvidence Strip() { return new TabEvidence { Enabled = true, Items = 3, Selected = 1, Top = 0, Width = 200, Height = 30 }; }
	static bool Strip(double scale, double clientTop, Action<TabEvidence> change) {
		TabEvidence tab = Strip(); change(tab); return TabDetector.IsDocumentStrip(tab, scale, clientTop);
	}

	[Fact] public void RefusesRibbonsDocumentsDisabledOffscreenAndBadSelection() {
		Assert.True(Strip(1, 30, t => { }));
		foreach (Action<TabEvidence> change in new Action<TabEvidence>[] { t => t.Ribbon = true, t => t.InsideDocument = true,
			t => t.Enabled = false, t => t.Offscreen = true, t => t.Items = 0, t => t.Selected = 0, t => t.Selected = 2 })
			Assert.False(Strip(1, 30, change));
	}

	[Fact] public void SizeRulesScaleWithDpi() {
		// At scale 1, the width must be at least 80 and the height between 1 and 48. A strip 90 by
		// 46 still fails although each size is in range, so some rule that combines width and
		// height refuses it.
		Assert.True(Strip(1, 30, t => t.Width = 80)); Assert.False(Strip(1, 30, t => t.Width = 79));
		Assert.True(Strip(1, 30, t => t.Height = 48)); Assert.False(Strip(1, 30, t => t.Height = 49));
		Assert.False(Strip(1, 30, t => t.Height = 0));
		Assert.False(Strip(1, 30, t => { t.Width = 90; t.Height = 46; }));
		// At scale 1.5, both limits grow by the same factor: 80 becomes 120 and 48 becomes 72.
		Assert.True(Strip(1.5, 30, t => t.Width = 120)); Assert.False(Strip(1.5, 30, t => t.Width = 119));
		Assert.True(Strip(1.5, 30, t => t.Height = 72)); Assert.False(Strip(1.5, 30, t => t.Height = 73));
	}

	[Fact] public void TopRuleFollowsClientTopUnlessSelectedTabHasClose() {
		// At scale 1.5 with client top 0, tops from -6 to 24 pass. With client top 60, a top of 54
		// passes and 55 fails. When the selected tab has a close button, even a top of 300 passes.
		Assert.True(Strip(1.5, 0, t => t.Top = -6)); Assert.False(Strip(1.5, 0, t => t.Top = -7));
		Assert.True(Strip(1.5, 0, t => t.Top = 24)); Assert.False(Strip(1.5, 0, t => t.Top = 25));
		Assert.True(Strip(1.5, 60, t => t.Top = 54)); Assert.False(Strip(1.5, 60, t => t.Top = 55));
		Assert.True(Strip(1.5, 60, t => { t.Top = 300; t.SelectedClose = true; }));
	}

	[Fact] public void CloseButtonMustBeCentredInsideHeader() {
		Rect header = new Rect(0, 0, 100, 30);
		// A 16 by 16 close box at x 80 fits within the 100-wide header. At x 95 it ends at 111,
		// past the header's right edge, and fails. Empty or zero-size rectangles always fail.
		Assert.True(TabDetector.CloseInsideHeader(header, new Rect(80, 5, 16, 16)));
		Assert.False(TabDetector.CloseInsideHeader(header, new Rect(95, 5, 16, 16)));
		Assert.False(TabDetector.CloseInsideHeader(Rect.Empty, new Rect(80, 5, 16, 16)));
		Assert.False(TabDetector.CloseInsideHeader(header, Rect.Empty));
		Assert.False(TabDetector.CloseInsideHeader(header, new Rect(50, 10, 0, 0)));
	}
}

public class FolderRuleTests {
	[Fact] public void AbsoluteFolderNeedsDriveOrServerAndShare() {
		foreach (string path in new[] { @"C:\Work", "c:/Work", @"\\server\share", @"\\server\share\dir" })
			Assert.True(FolderNavigator.IsAbsoluteFolder(path), path);
		// Refused are null, empty, relative and drive-relative paths, device and long-path
		// prefixes, a colon after the drive, a server with no share, quoted paths and wildcards.
		foreach (string path in new[] { null, "", "Work", "C:", @"C:Work", @"\\?\C:\Work", @"\\.\pipe\x", @"C:\a:b",
			@"\\server", @"\\server\share:x", "\"C:\\Work\"", @"C:\W*", @"C:\W?rk" })
			Assert.False(FolderNavigator.IsAbsoluteFolder(path), path);
	}

	[Fact] public void PlainPathsCompareNormalizedAndAddressMatchesBySuffix() {
		// SamePath ignores case, slash direction and a trailing separator. AddressMatches accepts
		// text that ends with the path, such as text with an "Address: " label in front of it.
		Assert.True(FolderNavigator.SamePath(@"C:\Work\", "c:/work"));
		Assert.False(FolderNavigator.SamePath(@"C:\Work", @"C:\Work2"));
		Assert.True(FolderNavigator.AddressMatches(@"Address: C:\Users\Me", @"C:/Users/Me/"));
		Assert.False(FolderNavigator.AddressMatches(@"Address: C:\Users", @"C:\Users\Me"));
	}

	[Fact] public void ExplorerMatchNeedsExactlyOneWindowOrActiveTab() {
		// Without tabs, only a first argument of 1 matches. With tabs, only a third argument of 1
		// matches, whatever the first argument is.
		Assert.True(FolderNavigator.ChooseExplorerMatch(1, false, 0));
		Assert.False(FolderNavigator.ChooseExplorerMatch(2, false, 2));
		Assert.False(FolderNavigator.ChooseExplorerMatch(0, false, 0));
		Assert.True(FolderNavigator.ChooseExplorerMatch(3, true, 1));
		Assert.False(FolderNavigator.ChooseExplorerMatch(1, true, 0));
		Assert.False(FolderNavigator.ChooseExplorerMatch(2, true, 2));
	}

	/// <summary>
	/// OnExplorerThread is called from an MTA thread, so the test shows that the wrapper moves the
	/// work to an STA thread itself. The initial Success value is always overwritten by the call's
	/// result.
	/// </summary>
	static FolderResult FromMta(Func<FolderResult> action) {
		FolderResult result = FolderResult.Success;
		Thread thread = new Thread(() => result = FolderNavigator.OnExplorerThread(action));
		thread.SetApartmentState(ApartmentState.MTA); thread.Start(); thread.Join();
		return result;
	}

	[Fact] public void ExplorerWorkRunsOnStaThreadAndFailureIsUnavailable() {
		ApartmentState seen = ApartmentState.Unknown;
		Assert.Equal(FolderResult.Unconfirmed, FromMta(() => { seen = Thread.CurrentThread.GetApartmentState(); return FolderResult.Unconfirmed; }));
		Assert.Equal(ApartmentState.STA, seen);
		// An exception thrown inside the action comes back as Unavailable instead of escaping the
		// thread.
		Assert.Equal(FolderResult.Unavailable, FromMta(() => { throw new InvalidOperationException(); }));
	}
}
