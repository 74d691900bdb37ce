using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Starts each program as its users do, under mono on the stand-in desktop of stubs/, and reads the reply.
public class JobTests : IDisposable {
	/// <summary>
	/// BaseDirectory is the test build output, and four levels up from it is taken as the root that
	/// holds stubs/.
	/// </summary>
	static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
	static readonly string Desktop = File.ReadAllText(Path.Combine(Root, "stubs/desktop.txt"));
	static readonly string Detector = typeof(TabDetector).Assembly.Location, Navigator = typeof(FolderNavigator).Assembly.Location;
	readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	/// <summary>
	/// Under mono, @"C:\Work" is not a rooted path, so this creates a folder literally named
	/// C:\Work inside work. The child processes start in work, so the navigator tests find it there
	/// as an existing destination.
	/// </summary>
	public JobTests() { Directory.CreateDirectory(Path.Combine(work, @"C:\Work")); }
	public void Dispose() { Directory.Delete(work, true); }

	/// <summary>
	/// Run overwrites desktop.txt on every call, so each process sees only the desktop text passed
	/// in. It blocks until the child exits, with no timeout, and returns the exit code.
	/// </summary>
	int Run(string desktop, string exe, params string[] args) {
		string stubs = Path.Combine(Root, "stubs/bin");
		File.WriteAllText(Path.Combine(work, "desktop.txt"), desktop);
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = work };
		start.EnvironmentVariables["STUB_DESKTOP"] = Path.Combine(work, "desktop.txt");
		start.EnvironmentVariables["MONO_PATH"] = stubs; start.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
		using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
	}

	/// <summary>
	/// Navigate passes the destination through request.txt and always uses id 5. It expects exit
	/// code 0 even for refused destinations, because the result comes back in the last field of
	/// reply.txt.
	/// </summary>
	string Navigate(string desktop, string hwnd, string pid, string destination) {
		File.WriteAllText(Path.Combine(work, "request.txt"), destination);
		Assert.Equal(0, Run(desktop, Navigator, hwnd, pid, "5", "request.txt", "reply.txt"));
		return File.ReadAllText(Path.Combine(work, "reply.txt"));
	}

	[Fact] public void TabStripIsFound() {
		// Window 100 of process 4120 on the shared desktop holds a document tab strip, so the
		// result field is 1.
		Assert.Equal(0, Run(Desktop, Detector, "100", "4120", "7", "out.txt"));
		Assert.Equal("7|100|4120|1", File.ReadAllText(Path.Combine(work, "out.txt")));
	}

	[Fact] public void TabStripInsideDocumentIsNoneAndForeignHandleIsUnknown() {
		// This Notepad window's only tab strip sits under a Document node, and the detector
		// refuses it, giving 0. Asking about window 100 with process 4121 instead of 4120 gives
		// -1.
		string nested = "400\t0\t4120\tNotepad\t0\twve\t0,0,800,600\t8,80\t96\tWindow\t\t\n"
			+ "401\t400\t4120\t\t0\te\t8,30,792,592\t\t\tDocument\t\t\n402\t401\t4120\t\t0\te\t8,32,600,62\t\t\tTab\t\t\n"
			+ "403\t402\t4120\t\t0\tes\t10,34,200,60\t\t\tTabItem\t\ta.txt\n";
		Assert.Equal(0, Run(Desktop + nested, Detector, "400", "4120", "8", "none.txt"));
		Assert.Equal("8|400|4120|0", File.ReadAllText(Path.Combine(work, "none.txt")));
		Assert.Equal(0, Run(Desktop, Detector, "100", "4121", "9", "other.txt"));
		Assert.Equal("9|100|4121|-1", File.ReadAllText(Path.Combine(work, "other.txt")));
	}

	[Fact] public void TabDetectorExitsTwoOnWrongArgumentsAndThreeOnExistingOutput() {
		// A missing output argument or a non-numeric handle gives exit code 2. An output file that
		// already exists gives 3 and keeps its old contents.
		Assert.Equal(2, Run(Desktop, Detector, "100", "4120", "7"));
		Assert.Equal(2, Run(Desktop, Detector, "x", "4120", "7", "out.txt"));
		File.WriteAllText(Path.Combine(work, "out.txt"), "old");
		Assert.Equal(3, Run(Desktop, Detector, "100", "4120", "7", "out.txt"));
		Assert.Equal("old", File.ReadAllText(Path.Combine(work, "out.txt")));
	}

	[Fact] public void FileDialogOpensHiddenAddressEditAndNavigates() {
		Assert.Equal("5|200|4120|0", Navigate(Desktop, "200", "4120", @"C:\Work"));
	}

	[Fact] public void FileDialogRefusesMissingFolderAndOtherWindowClass() {
		Assert.Equal("5|200|4120|2", Navigate(Desktop, "200", "4120", @"C:\Missing"));
		Assert.Equal("5|100|4120|1", Navigate(Desktop, "100", "4120", @"C:\Work"));
	}

	[Fact] public void ExplorerWindowOfAnotherProcessIsUnsupported() {
		string pid = Process.GetCurrentProcess().Id.ToString();
		// Window 300's process field is rewritten from 1 to this test's own process id, so the
		// window matches the pid in the request, yet the reply still reports 1.
		Assert.Equal("5|300|" + pid + "|1", Navigate(Desktop.Replace("300\t0\t1\t", "300\t0\t" + pid + "\t"), "300", pid, @"C:\Work"));
	}

	[Fact] public void IconsAreExportedForGoodLinesOnly() {
		// Of the four lines, only userfolder1 and userfolder2 yield icons. The line with no tab
		// and the line naming a missing folder yield none.
		File.WriteAllText(Path.Combine(work, "icons.txt"), "userfolder1\tDocuments\nuserfolder2\tC:\\Work\nC:\\Work\nuserfolder3\tC:\\Missing\n");
		Assert.Equal(0, Run(Desktop, Navigator, "--icons", "icons.txt", "."));
		Assert.Equal(new[] { "userfolder1.png", "userfolder2.png" }, Directory.GetFiles(work, "*.png").Select(Path.GetFileName).OrderBy(f => f));
		foreach (string png in Directory.GetFiles(work, "*.png")) {
			byte[] data = File.ReadAllBytes(png);
			// In a PNG, bytes 16 to 23 are the IHDR width and height as big-endian integers, so
			// every icon must be 32 by 32 pixels.
			Assert.Equal(new byte[] { 0, 0, 0, 32, 0, 0, 0, 32 }, data.Skip(16).Take(8));
		}
	}
}
