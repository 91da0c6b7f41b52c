// The four jobs of src/Setup.cs, run as the program joins them: Setup.exe and the installed
// Desinstalar.exe are started as processes or have their Main run in this process, with a timer
// that clicks Instalar and answers each message box. Run this process with HOME and TMPDIR at a
// fresh folder and a display (README): Setup writes below HOME and to the temp folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
  private const string Product = "RennoVex Print Agent", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RennoVexPrintAgent";
  private static readonly string Out = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
  private static readonly string Home = Environment.GetEnvironmentVariable("HOME");
  private static readonly string Target =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
  private static readonly string Agent = Path.Combine(Target, "RennoVexPrintAgent.exe");
  private static readonly string Uninstaller = Path.Combine(Target, "Desinstalar.exe");
  private static readonly string Menu = Path.Combine(Home, "RennoVex");
  private static readonly string Desktop =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RennoVex Print Agent.lnk");

  public SetupTests()
  {
    // Under Mono the start menu folder is RennoVex below the working folder; Windows always has a desktop.
    Environment.CurrentDirectory = Home;
    Directory.CreateDirectory(Path.GetDirectoryName(Desktop));
    foreach (var folder in new[] { Target, Menu }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
    if (File.Exists(Desktop)) File.Delete(Desktop);
  }

  [Fact]
  public void VerifyExitsZeroOnlyForTheAgentThatSetupShips()
  {
    var setup = File.ReadAllBytes(Path.Combine(Out, "Setup.exe"));
    var agent = File.ReadAllBytes(Path.Combine(Out, "RennoVexPrintAgent.exe"));
    var at = Enumerable.Range(0, setup.Length - agent.Length).First(index => Enumerable.Range(0, agent.Length).All(k => setup[index + k] == agent[k]));
    setup[at + agent.Length / 2] ^= 1;
    var tampered = Path.Combine(Home, "Tampered.exe");
    File.WriteAllBytes(tampered, setup);
    Assert.Equal(new[] { 0, 1, 1 }, new[] { Path.Combine(Out, "Setup.exe"), Path.Combine(Out, "Desinstalar.exe"), tampered }.Select(exe =>
    {
      // A dialog would keep the process open.
      using (var process = Process.Start(new ProcessStartInfo(exe, "--verify") { UseShellExecute = false }))
        return process.WaitForExit(30000) ? process.ExitCode : -1;
    }));
  }

  [Fact]
  public void InstalarInstallsForThisUserAndStartsTheAgentForSetup()
  {
    Assert.Equal(new[] { "Instalación terminada. Selecciona tu impresora e imprime una prueba.", "Instalado", "False" }, Install(true));
    Assert.True(Until(() => Running(Agent + "\0--setup\0").Any()));
    Assert.Equal(File.ReadAllBytes(Path.Combine(Out, "RennoVexPrintAgent.exe")), File.ReadAllBytes(Agent));
    Assert.Equal(File.ReadAllBytes(Path.Combine(Out, "Desinstalar.exe")), File.ReadAllBytes(Uninstaller));
    Assert.Equal(new[] { Agent, "", Target }, File.ReadAllLines(Path.Combine(Menu, "RennoVex Print Agent.lnk")));
    Assert.Equal(new[] { Agent, "--setup", Target }, File.ReadAllLines(Path.Combine(Menu, "Configurar impresora.lnk")));
    Assert.Equal(new[] { Uninstaller, "--uninstall", Target }, File.ReadAllLines(Path.Combine(Menu, "Desinstalar Print Agent.lnk")));
    Assert.Equal(new[] { Agent, "--setup", Target }, File.ReadAllLines(Desktop));
    Assert.Equal("\"" + Agent + "\"", RunValue());
    using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
      Assert.Equal(new object[] { Product, Target, "\"" + Uninstaller + "\" --uninstall" },
        new[] { "DisplayName", "InstallLocation", "UninstallString" }.Select(name => key.GetValue(name)));
    // Without start at sign-in a second install removes the Run value and keeps the old agent.
    Install(false);
    Assert.Null(RunValue());
    Assert.Equal(File.ReadAllBytes(Agent), File.ReadAllBytes(Path.Combine(Target, "RennoVexPrintAgent.previous.exe")));
    Stop(Agent);
  }

  [Fact]
  public void UninstallAsksThenRemovesThroughACopyInTheTempFolder()
  {
    Install(true);
    Stop(Agent);
    File.WriteAllText(Path.Combine(Target, "impresora.ini"), "de la persona usuaria");
    Assert.Equal(0, Main(Uninstaller, "--uninstall", form => form.DialogResult = DialogResult.No));
    Assert.True(File.Exists(Agent) && File.Exists(Desktop) && RunValue() != null);
    // Windows refuses to delete Desinstalar.exe while it runs: here an immutable file is refused the
    // same way, until it is released after the copy's removal has tried it.
    Process.Start("chattr", "+i \"" + Uninstaller + "\"").WaitForExit();
    Assert.Equal(0, Main(Uninstaller, "--uninstall", form => form.DialogResult = DialogResult.Yes));
    Assert.True(Until(() => !File.Exists(Agent)));
    Thread.Sleep(300);
    Process.Start("chattr", "-i \"" + Uninstaller + "\"").WaitForExit();
    // The copy's removal runs in another process, whose registry changes only its files show here.
    var registry = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion");
    Assert.True(Until(() => !Directory.Exists(Menu)));
    Assert.Single(Running(Path.Combine(Path.GetTempPath(), "RennoVex-Uninstall-")), pid => Running(".exe\0--remove\0").Contains(pid));
    Stop("RennoVex-Uninstall-");
    Assert.False(File.Exists(Agent) || File.Exists(Uninstaller) || File.Exists(Desktop) || Directory.Exists(registry + "/uninstall/rennovexprintagent"));
    Assert.DoesNotContain(Product, File.ReadAllText(registry + "/run/values.xml"));
    Assert.Equal(new[] { Path.Combine(Target, "impresora.ini") }, Directory.GetFileSystemEntries(Target));
  }

  [Fact]
  public void OnlyAnAgentRunningFromTheInstallFolderIsStopped()
  {
    using (var running = Native(Agent))
    {
      Assert.Equal("Instalado", Install(true)[1]);
      Assert.True(running.HasExited);
    }
    Stop(Agent);
    using (var other = Native(Path.Combine(Home, "otra", "RennoVexPrintAgent.exe")))
    {
      Assert.Equal(new[] { "Hay otro Print Agent activo en otra carpeta. Ciérralo antes de continuar; no se modificó esa instalación.", "Instalar", "True" }, Install(true));
      Assert.Equal(1, Main(Path.Combine(Out, "Setup.exe"), "--remove", form => form.DialogResult = DialogResult.OK));
      Assert.False(other.HasExited);
      Assert.Equal(File.ReadAllBytes(Path.Combine(Out, "RennoVexPrintAgent.exe")), File.ReadAllBytes(Agent));
      Assert.True(File.Exists(Uninstaller) && File.Exists(Desktop) && File.Exists(Path.Combine(Target, "RennoVexPrintAgent.previous.exe")));
      other.Kill();
    }
    using (var running = Native(Agent))
    {
      string said = null;
      Assert.Equal(0, Main(Path.Combine(Out, "Setup.exe"), "--remove", form => { said = Said(form); form.DialogResult = DialogResult.OK; }));
      Assert.True(running.HasExited);
      Assert.Equal("Print Agent desinstalado. Se conservó la configuración para una futura instalación.", said);
    }
    Assert.False(Directory.Exists(Target) || Directory.Exists(Menu) || File.Exists(Desktop) || RunValue() != null);
    Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
  }

  // Runs the program's Main here; a timer hands each open form to answer a few times a second.
  private static int Main(string program, string argument, Action<Form> answer)
  {
    using (var timer = new System.Windows.Forms.Timer { Interval = 250 })
    {
      timer.Tick += (sender, arguments) => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) answer(form); };
      timer.Start();
      return (int)Assembly.LoadFrom(program).EntryPoint.Invoke(null, new object[] { argument == null ? new string[0] : new[] { argument } });
    }
  }

  // Sets the first box, clicks Instalar, answers Yes to any question, and gives the status line,
  // the button's text and whether it is enabled.
  private static string[] Install(bool startup)
  {
    string[] seen = null;
    Assert.Equal(0, Main(Path.Combine(Out, "Setup.exe"), null, form =>
    {
      if (form.Text != "Instalar " + Product) { form.DialogResult = DialogResult.Yes; return; }
      if (seen != null) return;
      seen = new string[0];
      var install = form.Controls.OfType<Button>().Single();
      var status = form.Controls.OfType<Label>().Last();
      form.Controls.OfType<CheckBox>().First().Checked = startup;
      install.Click += (sender, arguments) => { seen = new[] { status.Text, install.Text, install.Enabled.ToString() }; form.Close(); };
      form.BeginInvoke((Action)install.PerformClick);
    }));
    return seen;
  }

  // Mono's message box keeps its text in a private field.
  private static string Said(Form box)
  { return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); }

  private static string RunValue()
  { using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) return (string)run?.GetValue(Product); }

  // Under Mono a managed agent runs as mono-sgen, so a native program named RennoVexPrintAgent.exe
  // stands for a running agent.
  private static Process Native(string path)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.Copy("/bin/sleep", path, true);
    return Process.Start(path, "600");
  }

  // The processes whose command line holds text, its arguments separated by NUL.
  private static int[] Running(string text)
  {
    return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Where(pid =>
    {
      try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(text); }
      catch (IOException) { return false; }
    }).Select(int.Parse).ToArray();
  }

  private static void Stop(string text)
  {
    foreach (var pid in Running(text))
      using (var process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); }
  }

  private static bool Until(Func<bool> done)
  {
    for (var wait = 0; wait < 100 && !done(); wait++) Thread.Sleep(200);
    return done();
  }
}
