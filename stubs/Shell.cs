// Stand-in for the Windows shell's COM object WScript.Shell, which Setup.cs's Shortcut() uses to
// make .lnk files. Off Windows there is no shell and Mono has no COM, so both builds of Setup.cs
// compile this file there: these global types are found before System.Type and
// System.Runtime.InteropServices.Marshal. A shortcut is saved as plain text, one value a line:
// TargetPath, Arguments and WorkingDirectory.
internal static class Type
{
  public static System.Type GetTypeFromProgID(string progID) { return progID == "WScript.Shell" ? typeof(Shell) : null; }
}

internal static class Marshal
{
  // Nothing here is a COM object, so there is nothing to release.
  public static int FinalReleaseComObject(object item) { return 0; }
}

internal sealed class Shell
{
  public ShellShortcut CreateShortcut(string file) { return new ShellShortcut { File = file }; }
}

internal sealed class ShellShortcut
{
  internal string File;
  public string TargetPath { get; set; }
  public string Arguments { get; set; }
  public string WorkingDirectory { get; set; }
  public void Save() { System.IO.File.WriteAllLines(File, new[] { TargetPath, Arguments, WorkingDirectory }); }
}
