/*
 * Moves an existing Explorer window or common file dialog to a requested folder and reports the
 * outcome; a second mode exports Shell folder icons as PNG files. Main takes a window handle,
 * process id, serial, request file and reply file, and Navigate resolves the destination with
 * ResolveFolder before choosing a path by window class. Dialogs are driven through their address
 * band with UI Automation and window messages, while Explorer windows use the Shell.Application
 * COM object on an STA thread. Before each action, SameWindow and Owned recheck that the target is
 * still the same window of the same process, and a mismatch returns ChangedTarget instead of
 * acting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
public static class FolderNavigator {
 /// <summary>
 /// Shell parsing name used as the resolved "path" for This PC; SamePath compares against it, and
 /// ExplorerDestination swaps it for an ID list.
 /// </summary>
 public const string ThisPcPath = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
 /// <summary>
 /// Keys compare case-insensitively, so "downloads" also matches. ResolveFolder, ExportIcon and
 /// ThisPcName all look names up here.
 /// </summary>
 static readonly Dictionary<string,Guid> KnownFolders=new Dictionary<string,Guid>(StringComparer.OrdinalIgnoreCase){
  {"Downloads",new Guid("374DE290-123F-4565-9164-39C4925E467B")},
  {"Desktop",new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")},
  {"Documents",new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7")},
  {"This PC",new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7")}};
 delegate bool EnumProc(IntPtr hwnd,IntPtr data);
 [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr hwnd,EnumProc callback,IntPtr data);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd,StringBuilder text,int count);
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid);
 [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd,uint flags);
 [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hwnd);
 [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr hwnd);
 [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
 [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hwnd);
 [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd,out RectNative rect);
 [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
 static extern IntPtr SendMessageTimeout(IntPtr hwnd,uint msg,IntPtr w,IntPtr l,uint flags,uint timeout,out IntPtr result);
 [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id,uint flags,IntPtr token,out IntPtr path);
 [DllImport("shell32.dll")] static extern int SHGetKnownFolderIDList(ref Guid id,uint flags,IntPtr token,out IntPtr pidl);
 [DllImport("shell32.dll")] static extern uint ILGetSize(IntPtr pidl);
 [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern int SHParseDisplayName(string name,IntPtr context,out IntPtr pidl,uint attributes,out uint actual);
 [DllImport("shell32.dll")] static extern int SHGetNameFromIDList(IntPtr pidl,uint form,out IntPtr text);
 [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
 static extern IntPtr SHGetFileInfo(IntPtr pidl,uint attrs,ref ShellInfo info,uint size,uint flags);
 [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
 [DllImport("ole32.dll")] static extern int CoInitializeEx(IntPtr reserved,uint mode);
 [DllImport("ole32.dll")] static extern void CoUninitialize();
 /// <summary>
 /// "This PC" returns before the dictionary lookup, so its GUID never reaches SHGetKnownFolderPath.
 /// Other known names become filesystem paths. Null becomes "" and fails the absolute check,
 /// throwing ArgumentException, which Navigate reports as MissingFolder.
 /// </summary>
 public static string ResolveFolder(string input){
  if(String.Equals(input,"This PC",StringComparison.OrdinalIgnoreCase))return ThisPcPath;
  Guid known;
  if(input!=null && KnownFolders.TryGetValue(input,out known)){
   IntPtr path; Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref known,0,IntPtr.Zero,out path));
   // The returned string lives in COM task memory and is freed even if the copy throws.
   try{input=Marshal.PtrToStringUni(path);}finally{Marshal.FreeCoTaskMem(path);}
  }
  input=(input??"").Trim();
  if(!IsAbsoluteFolder(input))throw new ArgumentException("Use an absolute folder path");
  string full=Path.GetFullPath(input);
  if(!Directory.Exists(full))throw new DirectoryNotFoundException();
  return full;
 }
 /// <summary>
 /// Accepts only drive-rooted paths such as "C:\x" or "C:/x", and UNC paths with at least a server
 /// and a share. "C:", "C:rel", "\\srv" alone, device prefixes, quotes, wildcards, line breaks,
 /// NULs and any second colon, as in "C:\a:b", all return false.
 /// </summary>
 public static bool IsAbsoluteFolder(string path){
  if(String.IsNullOrWhiteSpace(path)||path.IndexOfAny(new[]{'"','\r','\n','\0','*','?'})>=0)return false;
  if(path.StartsWith(@"\\?\")||path.StartsWith(@"\\.\"))return false;
  bool drive=path.Length>=3&&Char.IsLetter(path[0])&&path[1]==':'&&(path[2]=='\\'||path[2]=='/');
  // Searching from index 2 skips the drive colon at index 1.
  if(drive)return path.IndexOf(':',2)<0;
  if(path.StartsWith(@"\\")){
   string[] parts=path.Substring(2).Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries);
   return parts.Length>=2&&path.IndexOf(':')<0;
  }
  return false;
 }
 public static string WindowClass(IntPtr hwnd){StringBuilder b=new StringBuilder(256);GetClassName(hwnd,b,b.Capacity);return b.ToString();}
 /// <summary>
 /// The process id must match and be nonzero, and the window must be its own root ancestor (flag 2
 /// is GA_ROOT), visible and enabled.
 /// </summary>
 public static bool SameWindow(IntPtr hwnd,uint expectedPid){
  uint pid;GetWindowThreadProcessId(hwnd,out pid);
  return pid==expectedPid && pid!=0 && GetAncestor(hwnd,2)==hwnd && IsWindowVisible(hwnd) && IsWindowEnabled(hwnd);
 }
 /// <summary>
 /// A zero handle fails. So does a window from another process or under a different top-level
 /// window.
 /// </summary>
 static bool Owned(IntPtr child,IntPtr root,uint pid){
  uint childPid;GetWindowThreadProcessId(child,out childPid);
  return child!=IntPtr.Zero && childPid==pid && GetAncestor(child,2)==root;
 }
 /// <summary>
 /// EnumChildWindows also visits nested descendants. The class name must match exactly, and the
 /// control ID is checked only when id has a value.
 /// </summary>
 static List<IntPtr> Children(IntPtr root,string className,int?id){
  List<IntPtr> result=new List<IntPtr>();
  EnumChildWindows(root,delegate(IntPtr h,IntPtr p){if(WindowClass(h)==className&&(!id.HasValue||GetDlgCtrlID(h)==id.Value))result.Add(h);return true;},IntPtr.Zero);
  return result;
 }
 /// <summary>
 /// Returns zero for both no match and several matches, so callers treat ambiguity as unsupported.
 /// </summary>
 static IntPtr Unique(List<IntPtr> list){return list.Count==1?list[0]:IntPtr.Zero;}
 /// <summary>
 /// Flag 2 is SMTO_ABORTIFHUNG and the timeout is 800 ms. A zero return throws, and Navigate's
 /// catch-all turns that into Unavailable.
 /// </summary>
 static void Message(IntPtr hwnd,uint msg,IntPtr w,IntPtr l){
  IntPtr ignored;
  if(SendMessageTimeout(hwnd,msg,w,l,2,800,out ignored)==IntPtr.Zero)throw new InvalidOperationException("Control unavailable");
 }
 static ValuePattern Value(IntPtr hwnd){return (ValuePattern)AutomationElement.FromHandle(hwnd).GetCurrentPattern(ValuePattern.Pattern);}
 /// <summary>
 /// Strips trailing separators and turns '/' into '\', so "C:/Temp/" and "C:\Temp" compare equal.
 /// </summary>
 static string Normal(string path){return path.TrimEnd('\\','/').Replace('/','\\');}
 public static bool SamePath(string left,string right){return String.Equals(Normal(left),Normal(right),StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Reads the display name of This PC through its ID list. Both COM buffers are freed in finally.
 /// </summary>
 public static string ThisPcName(){
  Guid known=KnownFolders["This PC"];
  IntPtr pidl=IntPtr.Zero,text=IntPtr.Zero;
  try{
   Marshal.ThrowExceptionForHR(SHGetKnownFolderIDList(ref known,0,IntPtr.Zero,out pidl));
   Marshal.ThrowExceptionForHR(SHGetNameFromIDList(pidl,0,out text));
   return Marshal.PtrToStringUni(text);
  }finally{
   if(text!=IntPtr.Zero)Marshal.FreeCoTaskMem(text);
   if(pidl!=IntPtr.Zero)Marshal.FreeCoTaskMem(pidl);
  }
 }
 /// <summary>
 /// name is the breadcrumb's accessible name. For This PC, the text after the last colon must equal
 /// the display name, so "Address: This PC" matches. Any other path must appear as a normalized
 /// suffix, so "Address: C:\Temp" matches "C:\Temp".
 /// </summary>
 public static bool AddressMatches(string name,string path){
  if(SamePath(path,ThisPcPath)){
   if(name.IndexOf('\\')>=0||name.IndexOf('/')>=0)return false;
   string label=name.Substring(name.LastIndexOf(':')+1).Trim();
   return String.Equals(label,ThisPcName(),StringComparison.OrdinalIgnoreCase);
  }
  return Normal(name).EndsWith(Normal(path),StringComparison.OrdinalIgnoreCase);
 }
 static bool CurrentAddress(IntPtr breadcrumb,string path){
  return AddressMatches(AutomationElement.FromHandle(breadcrumb).Current.Name??"",path);}
 /// <summary>
 /// Known names are resolved through their ID list, including This PC. Any other destination must
 /// pass IsAbsoluteFolder before it is parsed. The icon handle and the ID list are released in
 /// finally even when saving fails.
 /// </summary>
 public static void ExportIcon(string destination,string output){
  IntPtr pidl=IntPtr.Zero;ShellInfo info=new ShellInfo();
  try{
   Guid known;
   if(KnownFolders.TryGetValue(destination,out known))
    Marshal.ThrowExceptionForHR(SHGetKnownFolderIDList(ref known,0,IntPtr.Zero,out pidl));
   else{
    if(!IsAbsoluteFolder(destination))throw new ArgumentException("Invalid destination");
    uint actual;Marshal.ThrowExceptionForHR(SHParseDisplayName(destination,IntPtr.Zero,out pidl,0,out actual));
   }
   if(SHGetFileInfo(pidl,0,ref info,(uint)Marshal.SizeOf(info),0x108)==IntPtr.Zero||info.Icon==IntPtr.Zero)
    throw new InvalidOperationException("No Shell icon");
   using(Bitmap bmp=Icon.FromHandle(info.Icon).ToBitmap())bmp.Save(output,ImageFormat.Png);
  }finally{if(info.Icon!=IntPtr.Zero)DestroyIcon(info.Icon);if(pidl!=IntPtr.Zero)Marshal.FreeCoTaskMem(pidl);}
 }
 /// <summary>
 /// Each request line is "id&lt;TAB&gt;destination". The id must match userfolderN, so the output
 /// stays inside outputDir as "userfolderN.png". Failures on one line are swallowed, and the method
 /// still returns 0.
 /// </summary>
 static int ExportIcons(string request,string outputDir){
  // Ends the process with exit code 3 if the work runs past 8000 ms.
  using(new Timer(delegate(object ignored){Environment.Exit(3);},null,8000,Timeout.Infinite)){
   // Mode 0 asks for a multithreaded apartment. CoUninitialize runs only if this call returned a
   // non-negative result.
   int init=CoInitializeEx(IntPtr.Zero,0);
   try{
    int processed=0;
    foreach(string line in File.ReadAllLines(request,Encoding.UTF8)){
     // Every line read counts, skipped ones included, so the 17th line stops the loop.
     if(++processed>16)break;
     int tab=line.IndexOf('\t');if(tab<1)continue;
     string id=line.Substring(0,tab),destination=line.Substring(tab+1);
     if(!Regex.IsMatch(id,"^userfolder[0-9]+$"))continue;
     try{ExportIcon(destination,Path.Combine(outputDir,id+".png"));}catch{}
    }
    return 0;
   }finally{if(init>=0)CoUninitialize();}
  }
 }
 /// <summary>
 /// The dialog's file-name text is captured first, and every later check compares against it, so
 /// typing by the user yields ChangedTarget. If the breadcrumb already shows the path, it returns
 /// Success without touching anything. Otherwise it reveals the address edit, sets the path through
 /// ValuePattern, sends command 100, then polls for up to 2500 ms.
 /// </summary>
 public static FolderResult NavigateDialog(IntPtr root,uint pid,string path){
  if(!SameWindow(root,pid))return FolderResult.ChangedTarget;
  if(WindowClass(root)!="#32770"||Children(root,"SHELLDLL_DefView",null).Count!=1)return FolderResult.Unsupported;
  IntPtr band=Unique(Children(root,"Address Band Root",41477));
  if(band==IntPtr.Zero)return FolderResult.Unsupported;
  IntPtr edit=Unique(Children(band,"Edit",41477));
  IntPtr breadcrumb=Unique(Children(band,"ToolbarWindow32",1001));
  IntPtr browser=Unique(Children(root,"DUIViewWndClassName",null));
  if(browser==IntPtr.Zero)return FolderResult.Unsupported;
  var fileGroup=AutomationElement.FromHandle(browser).FindAll(TreeScope.Children,
   new AndCondition(new PropertyCondition(AutomationElement.AutomationIdProperty,"FileNameControlHost"),
   new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.ComboBox)));
  // One automation match gives its native handle. With none, it falls back to the ComboBoxEx32
  // edit. With several, combo stays zero and the Owned check returns Unsupported.
  IntPtr combo=fileGroup.Count==1?new IntPtr(fileGroup[0].Current.NativeWindowHandle):IntPtr.Zero;
  if(fileGroup.Count==0){
   IntPtr comboEx=Unique(Children(root,"ComboBoxEx32",1148));
   if(comboEx!=IntPtr.Zero)combo=Unique(Children(comboEx,"Edit",1148));
  }
  if(!Owned(breadcrumb,root,pid)||!Owned(combo,root,pid))return FolderResult.Unsupported;
  ValuePattern comboValue=Value(combo);string originalDialogValue=comboValue.Current.Value;
  ValuePattern address=null;string originalAddress=null;bool committed=false;
  try{
   if(CurrentAddress(breadcrumb,path))return FolderResult.Success;
   // A missing or hidden edit means the breadcrumb is showing, so a click near its right edge
   // switches it into edit mode.
   if(edit==IntPtr.Zero||!IsWindowVisible(edit)){
    RectNative rect;
    if(!GetClientRect(breadcrumb,out rect)||rect.Right<20||rect.Bottom<10)return FolderResult.Unsupported;
    if(!SameWindow(root,pid)||comboValue.Current.Value!=originalDialogValue)return FolderResult.ChangedTarget;
    // y goes in the high word and x in the low word. For a 400×24 client area, y=12 and x=397,
    // giving (12<<16)|397.
    IntPtr lParam=new IntPtr(((rect.Bottom/2)<<16)|(rect.Right-3));
    // 0x201 and 0x202 are WM_LBUTTONDOWN and WM_LBUTTONUP. wParam 1 is MK_LBUTTON.
    Message(breadcrumb,0x201,new IntPtr(1),lParam);
    Message(breadcrumb,0x202,IntPtr.Zero,lParam);
    // Polls up to 12 times, 25 ms apart (about 300 ms), for the edit to appear.
    for(int i=0;i<12;i++){
     edit=Unique(Children(band,"Edit",41477));
     if(edit!=IntPtr.Zero&&IsWindowVisible(edit))break;
     Thread.Sleep(25);
    }
   }
   if(!Owned(edit,root,pid)||!IsWindowVisible(edit))return FolderResult.Unsupported;
   address=Value(edit);originalAddress=address.Current.Value;
   if(address.Current.IsReadOnly)return FolderResult.Unsupported;
   if(!SameWindow(root,pid)||comboValue.Current.Value!=originalDialogValue)return FolderResult.ChangedTarget;
   // From here the address text is changed. Unless committed is set, finally restores
   // originalAddress, but only if the text still equals path, so later edits are kept.
   address.SetValue(path);
   var bandElement=AutomationElement.FromHandle(band);
   var condition=new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Button),new PropertyCondition(AutomationElement.AutomationIdProperty,"Item 100"));
   AutomationElementCollection buttons=bandElement.FindAll(TreeScope.Descendants,condition);
   // The button may appear after the text changes, so the search is retried up to 12 times.
   for(int i=0;i<12&&buttons.Count==0;i++){Thread.Sleep(25);buttons=bandElement.FindAll(TreeScope.Descendants,condition);}
   if(buttons.Count!=1||!buttons[0].Current.IsEnabled)return FolderResult.Unsupported;
   AutomationElement toolbar=TreeWalker.ControlViewWalker.GetParent(buttons[0]);
   IntPtr toolbarHandle=new IntPtr(toolbar.Current.NativeWindowHandle),progress=GetParent(toolbarHandle);
   // The button's parent must be a ToolbarWindow32 under an msctls_progress32 that is a direct
   // child of the band and owned by root.
   if(toolbar.Current.ClassName!="ToolbarWindow32"||WindowClass(progress)!="msctls_progress32"||GetParent(progress)!=band||!Owned(toolbarHandle,root,pid))return FolderResult.Unsupported;
   // Last check before committing: the window, the controls and the dialog text must be unchanged,
   // and the address must still hold path.
   if(!(SameWindow(root,pid)&&Owned(edit,root,pid)&&Owned(combo,root,pid)&&comboValue.Current.Value==originalDialogValue)||!SamePath(address.Current.Value,path))return FolderResult.ChangedTarget;
   // Set before sending, so finally never reverts the text once the command may have gone out,
   // even if Message throws.
   committed=true;
   // WM_COMMAND (0x0111) with ID 100 and the toolbar handle as lParam, sent to the toolbar's
   // parent.
   Message(progress,0x0111,new IntPtr(100),toolbarHandle);
   Stopwatch sw=Stopwatch.StartNew();
   while(sw.ElapsedMilliseconds<2500){
    if(!SameWindow(root,pid)||comboValue.Current.Value!=originalDialogValue)return FolderResult.ChangedTarget;
    // Success needs both the edit hidden again and the breadcrumb naming the target.
    if(!IsWindowVisible(edit)&&CurrentAddress(breadcrumb,path))return FolderResult.Success;
    Thread.Sleep(40);
   }
   // Time ran out without a mismatch or a confirmation, which is not reported as failure.
   return FolderResult.Unconfirmed;
  }finally{
   if(!committed&&SameWindow(root,pid)){
    try{if(address!=null&&Owned(edit,root,pid)&&SamePath(address.Current.Value,path))address.SetValue(originalAddress);}catch{}
   }
  }
 }
 /// <summary>
 /// Asks the Shell window's service provider for an IShellBrowserWindow and returns its window
 /// handle, which is compared with the visible tab. Any failure yields zero. The raw pointer and
 /// the wrapper are both released.
 /// </summary>
 static IntPtr BrowserWindow(object browser){
  IntPtr services=IntPtr.Zero;
  try{
   Guid service=new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837"),iid=new Guid("000214E2-0000-0000-C000-000000000046");
   if(((IServiceProvider)browser).QueryService(ref service,ref iid,out services)!=0||services==IntPtr.Zero)return IntPtr.Zero;
   IShellBrowserWindow shellWindow=(IShellBrowserWindow)Marshal.GetObjectForIUnknown(services);
   try{IntPtr hwnd;shellWindow.GetWindow(out hwnd);return hwnd;}finally{Marshal.ReleaseComObject(shellWindow);}
  }catch{return IntPtr.Zero;}
  finally{if(services!=IntPtr.Zero)Marshal.Release(services);}
 }
 /// <summary>
 /// Zero unless exactly one tab window is visible.
 /// </summary>
 static IntPtr ActiveTab(IntPtr root){
  List<IntPtr> visible=new List<IntPtr>();
  foreach(IntPtr tab in Children(root,"ShellTabWindowClass",null))if(IsWindowVisible(tab))visible.Add(tab);
  return Unique(visible);
 }
 /// <summary>
 /// In a tabbed window, exactly one Shell window must match the visible tab, so candidates=3 with
 /// tabMatches=1 is true. Without tabs, exactly one candidate must share the root handle.
 /// </summary>
 public static bool ChooseExplorerMatch(int candidates,bool tabbed,int tabMatches){return tabbed?tabMatches==1:candidates==1;}
 /// <summary>
 /// Plain paths pass through as strings for Navigate2. This PC becomes a byte copy of its ID list,
 /// whose size must be from 2 bytes to 1 MiB.
 /// </summary>
 public static object ExplorerDestination(string path){
  if(!SamePath(path,ThisPcPath))return path;
  Guid known=KnownFolders["This PC"];IntPtr pidl=IntPtr.Zero;
  try{
   Marshal.ThrowExceptionForHR(SHGetKnownFolderIDList(ref known,0,IntPtr.Zero,out pidl));
   uint size=ILGetSize(pidl);
   if(size<2||size>1048576)throw new InvalidOperationException("Invalid Shell location");
   byte[] buffer=new byte[(int)size];Marshal.Copy(pidl,buffer,0,buffer.Length);return buffer;
  }finally{if(pidl!=IntPtr.Zero)Marshal.FreeCoTaskMem(pidl);}
 }
 public static FolderResult NavigateExplorer(IntPtr root,uint pid,string path){
  return OnExplorerThread(delegate(){return NavigateExplorerCore(root,pid,path);});
 }
 /// <summary>
 /// Runs inline on an STA thread; otherwise on a new background STA thread, where exceptions become
 /// Unavailable. After 6000 ms it returns Timeout, and the background thread cannot keep the
 /// process alive.
 /// </summary>
 public static FolderResult OnExplorerThread(Func<FolderResult> action){
  if(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA)return action();
  FolderResult result=FolderResult.Unavailable;
  Thread thread=new Thread(delegate(){try{result=action();}catch{result=FolderResult.Unavailable;}});
  thread.IsBackground=true;thread.SetApartmentState(ApartmentState.STA);thread.Start();
  return thread.Join(6000)?result:FolderResult.Timeout;
 }
 /// <summary>
 /// The root must be a CabinetWClass window of a process named explorer, and with tabs the visible
 /// tab must be identifiable. It matches one Shell.Application window, calls Navigate2, then polls
 /// the window's current folder, rechecking the window and active tab each round.
 /// </summary>
 static FolderResult NavigateExplorerCore(IntPtr root,uint pid,string path){
  if(!SameWindow(root,pid)||WindowClass(root)!="CabinetWClass")return FolderResult.ChangedTarget;
  using(Process process=Process.GetProcessById((int)pid)){if(!String.Equals(process.ProcessName,"explorer",StringComparison.OrdinalIgnoreCase))return FolderResult.Unsupported;}
  List<IntPtr> tabs=Children(root,"ShellTabWindowClass",null);IntPtr originalTab=ActiveTab(root);
  if(tabs.Count>0&&originalTab==IntPtr.Zero)return FolderResult.Unsupported;
  object shell=null,browsers=null,target=null;
  List<object> windows=new List<object>();
  try{
   shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
   browsers=((dynamic)shell).Windows();
   int count=(int)((dynamic)browsers).Count,candidates=0,tabMatches=0;
   for(int i=0;i<count;i++){
    object window=((dynamic)browsers).Item(i);
    if(window==null)continue;
    windows.Add(window);
    try{
     // Exceptions from one window are swallowed so the rest are still examined.
     if(new IntPtr((long)((dynamic)window).HWND)!=root)continue;
     candidates++;
     if(tabs.Count==0||BrowserWindow(window)==originalTab){tabMatches++;target=window;}
    }catch{}
   }
   if(!ChooseExplorerMatch(candidates,tabs.Count>0,tabMatches)||target==null)return FolderResult.Unsupported;
   if(!SameWindow(root,pid)||(tabs.Count>0&&ActiveTab(root)!=originalTab))return FolderResult.ChangedTarget;
   ((dynamic)target).Navigate2(ExplorerDestination(path));
   Stopwatch sw=Stopwatch.StartNew();
   while(sw.ElapsedMilliseconds<2500){
    if(!SameWindow(root,pid)||(tabs.Count>0&&ActiveTab(root)!=originalTab))return FolderResult.ChangedTarget;
    // Failed reads are ignored and the loop retries after 40 ms.
    try{if(SamePath((string)((dynamic)target).Document.Folder.Self.Path,path))return FolderResult.Success;}catch{}
    Thread.Sleep(40);
   }
   return FolderResult.Unconfirmed;
  }finally{
   // Every enumerated window is released, target included, so none is released twice.
   foreach(object window in windows)if(Marshal.IsComObject(window))Marshal.ReleaseComObject(window);
   if(browsers!=null&&Marshal.IsComObject(browsers))Marshal.ReleaseComObject(browsers);
   if(shell!=null&&Marshal.IsComObject(shell))Marshal.ReleaseComObject(shell);
  }
 }
 /// <summary>
 /// ArgumentException and DirectoryNotFoundException from path resolution give MissingFolder, and
 /// any other exception gives Unavailable.
 /// </summary>
 public static FolderResult Navigate(IntPtr root,uint pid,string destination){
  try{
   if(!SameWindow(root,pid))return FolderResult.ChangedTarget;
   string cls=WindowClass(root);if(cls!="CabinetWClass"&&cls!="#32770")return FolderResult.Unsupported;
   string path=ResolveFolder(destination);
   return cls=="CabinetWClass"?NavigateExplorer(root,pid,path):NavigateDialog(root,pid,path);
  }catch(ArgumentException){return FolderResult.MissingFolder;}
  catch(DirectoryNotFoundException){return FolderResult.MissingFolder;}
  catch{return FolderResult.Unavailable;}
 }
 /// <summary>
 /// PreserveSig makes QueryService return its HRESULT instead of throwing, and BrowserWindow checks
 /// that value for zero.
 /// </summary>
 [ComImport,Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 interface IServiceProvider{[PreserveSig]int QueryService(ref Guid service,ref Guid iid,out IntPtr value);}
 [ComImport,Guid("000214E2-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 interface IShellBrowserWindow{void GetWindow(out IntPtr hwnd);}
 /// <summary>
 /// Field order follows Win32 RECT. Only Right and Bottom are read, from GetClientRect.
 /// </summary>
 struct RectNative{public int Left,Top,Right,Bottom;}
 /// <summary>
 /// Mirrors SHFILEINFO with Unicode fixed strings of 260 and 80 characters. Marshal.SizeOf of it is
 /// passed as the size to SHGetFileInfo.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
 struct ShellInfo{public IntPtr Icon;public int Index;public uint Attributes;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string DisplayName;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=80)]public string TypeName;}

 /// <summary>
 /// "--icons request outDir" runs ExportIcons and returns 2 if it throws. Otherwise exactly five
 /// arguments are needed: handle, pid, serial, request file and reply file. Bad arguments return 2
 /// without writing a reply. The reply is "serial|hwnd|pid|code" in ASCII.
 /// </summary>
 [MTAThread] public static int Main(string[] args){
  if(args.Length==3 && args[0]=="--icons"){
   try{return ExportIcons(args[1],args[2]);}catch{return 2;}
  }
  if(args.Length!=5)return 2;
  long hwnd;uint pid,serial;
  if(!Int64.TryParse(args[0],out hwnd)||!UInt32.TryParse(args[1],out pid)||!UInt32.TryParse(args[2],out serial))return 2;
  string reply=args[4];
  Action<FolderResult> write=delegate(FolderResult result){
   try{File.WriteAllText(reply,serial+"|"+hwnd+"|"+pid+"|"+(int)result,Encoding.ASCII);}catch{}
  };
  // After 8 s, writes Timeout and exits with code 3, even if navigation is still running.
  using(new Timer(delegate(object ignored){write(FolderResult.Timeout);Environment.Exit(3);},null,8000,Timeout.Infinite)){
   try{
    Stopwatch sw=Stopwatch.StartNew();
    while(!File.Exists(args[3])&&sw.ElapsedMilliseconds<1500)Thread.Sleep(10);
    // Waits up to 1500 ms for the request file. If it is still missing, ReadAllText throws and
    // Unavailable is written.
    write(Navigate(new IntPtr(hwnd),pid,File.ReadAllText(args[3],Encoding.UTF8)));
   }catch{write(FolderResult.Unavailable);}
  }
  return 0;
 }
}
