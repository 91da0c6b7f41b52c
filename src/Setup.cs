/*
 * A self-contained per-user installer and uninstaller for the print agent, driven by one optional
 * command-line argument. Main checks that argument: "--verify" only checks the SHA-256 of the
 * embedded "agent" resource, "--uninstall" asks for confirmation and relaunches a temporary copy
 * of itself with "--remove", and "--remove" stops the agent and deletes its files, shortcuts and
 * registry entries. With no argument, the resource is verified and the Installer form is shown,
 * whose button calls Install and then, optionally, Launch. Install writes the new agent beside the
 * old one, re-hashes it, and only then stops the running agent and swaps the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup
{
  /// <summary>
  /// Used as the Run value name, the message box caption and the DisplayName. RemoveInstalled
  /// deletes the Run value by this name, so renaming it leaves values written by earlier installs
  /// behind.
  /// </summary>
  private const string Product = "RennoVex Print Agent";
  /// <summary>
  /// The 64 lowercase hex characters Hash produces for the embedded "agent" resource. It must
  /// change whenever that resource changes, or Verify rejects every run.
  /// </summary>
  private const string Expected = "df27c2d5b5218a53fe044318ea2c733f6c115091883dbbd6c8750dc573d74680";
  private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RennoVexPrintAgent";
  /// <summary>
  /// A folder under the per-user LocalApplicationData, so installing needs no administrator rights.
  /// It is also the working directory in Shortcut and Launch.
  /// </summary>
  private static readonly string Target =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
  private static readonly string Agent = Path.Combine(Target, "RennoVexPrintAgent.exe");
  private static readonly string Menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RennoVex");

  /// <summary>
  /// ComputeHash reads from the stream's current position to its end. BitConverter gives text like
  /// "0A-FF", and removing dashes and lowercasing turns that into "0aff", the form compared with
  /// Expected.
  /// </summary>
  private static string Hash(Stream stream)
  {
    using (var hash = SHA256.Create())
      return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  private static void Verify()
  {
    // A missing resource gives a null stream, which fails the same way as a wrong hash.
    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("agent"))
      if (stream == null || Hash(stream) != Expected) throw new InvalidDataException("El archivo de impresión no supera la comprobación de integridad.");
  }

  [STAThread]
  private static int Main(string[] args)
  {
    try
    {
      // Handled before any Windows Forms setup so it shows no UI. Its failures also return 1
      // without a message box.
      if (args.Length == 1 && args[0] == "--verify") { Verify(); return 0; }
      // These two calls must come before any window or message box is created, including those
      // shown by Uninstall and RemoveInstalled.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Only exactly one recognised argument selects a mode. Any other argument list falls through
      // to the installer window.
      if (args.Length == 1 && args[0] == "--uninstall") { Uninstall(); return 0; }
      if (args.Length == 1 && args[0] == "--remove") { RemoveInstalled(); return 0; }
      Verify();
      Application.Run(new Installer());
      return 0;
    }
    catch (Exception error)
    {
      if (args.Length == 1 && args[0] == "--verify") return 1;
      // Catches Verify failures before the form opens and errors from the uninstall modes. Install
      // errors are caught by the form's own button handler.
      MessageBox.Show(error.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  private static void StopInstalled()
  {
    // Matches processes by name, then compares full paths case-insensitively. A process whose path
    // can't be read, or one running from another folder, aborts the operation with an error
    // instead of being killed.
    foreach (var process in Process.GetProcessesByName("RennoVexPrintAgent"))
      using (process)
      {
        string path;
        try { path = process.MainModule.FileName; }
        catch { throw new IOException("Cierra Print Agent antes de continuar."); }
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(Agent), StringComparison.OrdinalIgnoreCase))
          throw new IOException("Hay otro Print Agent activo en otra carpeta. Ciérralo antes de continuar; no se modificó esa instalación.");
        process.Kill();
        // Waits up to 5000 ms for the killed process to exit, so the file swap or delete that
        // follows isn't blocked by the process lock.
        if (!process.WaitForExit(5000)) throw new IOException("No se pudo cerrar Print Agent. Reinicia Windows y vuelve a intentar.");
      }
  }

  private static void Shortcut(string file, string target, string arguments)
  {
    // Creates the .lnk through the WScript.Shell COM object by late binding. The working directory
    // is always Target, whatever the shortcut's target is.
    var shellType = Type.GetTypeFromProgID("WScript.Shell");
    var shell = Activator.CreateInstance(shellType);
    var item = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
    var type = item.GetType();
    type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, item, new object[] { target });
    type.InvokeMember("Arguments", BindingFlags.SetProperty, null, item, new object[] { arguments });
    type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, item, new object[] { Target });
    type.InvokeMember("Save", BindingFlags.InvokeMethod, null, item, null);
    Marshal.FinalReleaseComObject(item);
    Marshal.FinalReleaseComObject(shell);
  }

  internal static void Install(bool startup, bool desktop)
  {
    // Checked again here so nothing on disk changes if the resource is bad.
    Verify();
    // Asks only when an agent with that name is running. Answering No throws, and the form shows
    // the message and re-enables its button.
    if (Process.GetProcessesByName("RennoVexPrintAgent").Length > 0 &&
      MessageBox.Show("Se cerrará Print Agent durante la instalación. Espera a que termine cualquier impresión. ¿Continuar?",
        Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      throw new OperationCanceledException("Instalación cancelada. No se cambió la configuración.");
    Directory.CreateDirectory(Target);
    // The copy is hashed from disk before StopInstalled, so a failed or corrupt write leaves the
    // running agent and the existing executable untouched.
    var newFile = Path.Combine(Target, "RennoVexPrintAgent.new.exe");
    using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("agent"))
    using (var output = new FileStream(newFile, FileMode.Create, FileAccess.Write)) input.CopyTo(output);
    using (var copy = File.OpenRead(newFile)) if (Hash(copy) != Expected) throw new IOException("No se pudo verificar la copia instalada.");
    StopInstalled();
    // File.Replace keeps the old agent as RennoVexPrintAgent.previous.exe. File.Move is used on a
    // first install because Replace needs an existing destination.
    if (File.Exists(Agent)) File.Replace(newFile, Agent, Path.Combine(Target, "RennoVexPrintAgent.previous.exe"));
    else File.Move(newFile, Agent);

    var uninstaller = Path.Combine(Target, "Desinstalar.exe");
    using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("uninstaller"))
    using (var output = File.Create(uninstaller)) input.CopyTo(output);
    Directory.CreateDirectory(Menu);
    Shortcut(Path.Combine(Menu, "RennoVex Print Agent.lnk"), Agent, "");
    Shortcut(Path.Combine(Menu, "Configurar impresora.lnk"), Agent, "--setup");
    Shortcut(Path.Combine(Menu, "Desinstalar Print Agent.lnk"), uninstaller, "--uninstall");
    // Unlike the main Start menu shortcut, the desktop one opens the agent with "--setup".
    // RemoveInstalled deletes it whether or not it was created.
    if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RennoVex Print Agent.lnk"), Agent, "--setup");
    using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
    {
      // The path is quoted so spaces in the profile path survive. When startup is unchecked, any
      // value left from a previous install is removed, with no error if it is absent.
      if (startup) run.SetValue(Product, "\"" + Agent + "\"");
      else run.DeleteValue(Product, false);
    }
    // An entry under the current user's Uninstall key lists the agent among installed programs.
    // NoModify and NoRepair are written as 1, and UninstallString calls the "--uninstall" branch
    // of Main.
    using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
    {
      uninstall.SetValue("DisplayName", Product);
      uninstall.SetValue("DisplayVersion", "2.1.0");
      uninstall.SetValue("Publisher", "RennoVex");
      uninstall.SetValue("InstallLocation", Target);
      uninstall.SetValue("DisplayIcon", Agent);
      uninstall.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
      uninstall.SetValue("NoModify", 1);
      uninstall.SetValue("NoRepair", 1);
    }
  }

  private static void Uninstall()
  {
    if (MessageBox.Show("¿Desinstalar Print Agent de este usuario? Se cerrará el agente. La configuración de impresora se conservará.",
      Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    // The helper gets a unique name from a 32-hex-digit GUID. Running it with "--remove" lets this
    // process exit and release the lock on the uninstaller file that RemoveInstalled deletes.
    var helper = Path.Combine(Path.GetTempPath(), "RennoVex-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
    File.Copy(Assembly.GetExecutingAssembly().Location, helper);
    Process.Start(new ProcessStartInfo(helper, "--remove") { UseShellExecute = false });
  }

  /// <summary>
  /// Does nothing for a missing file. Other delete failures propagate.
  /// </summary>
  private static void DeleteKnown(string path) { if (File.Exists(path)) File.Delete(path); }

  private static void RemoveInstalled()
  {
    StopInstalled();
    DeleteKnown(Agent);
    DeleteKnown(Path.Combine(Target, "RennoVexPrintAgent.previous.exe"));
    DeleteKnown(Path.Combine(Target, "RennoVexPrintAgent.new.exe"));
    var uninstaller = Path.Combine(Target, "Desinstalar.exe");
    // Retries up to 20 times at 100 ms, about 2 seconds, while the launching process exits. If the
    // file stays locked, the loop ends quietly, the file remains and Target is then kept because
    // it isn't empty.
    for (int index = 0; index < 20; index++)
      try { DeleteKnown(uninstaller); break; }
      catch (IOException) { Thread.Sleep(100); }
      catch (UnauthorizedAccessException) { Thread.Sleep(100); }
    DeleteKnown(Path.Combine(Menu, "RennoVex Print Agent.lnk"));
    DeleteKnown(Path.Combine(Menu, "Configurar impresora.lnk"));
    DeleteKnown(Path.Combine(Menu, "Desinstalar Print Agent.lnk"));
    DeleteKnown(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RennoVex Print Agent.lnk"));
    // OpenSubKey returns null when the Run key doesn't exist, hence the check.
    using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
      if (run != null) run.DeleteValue(Product, false);
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    // Folders are removed only when empty, so anything else left in them keeps them in place.
    if (Directory.Exists(Menu) && Directory.GetFileSystemEntries(Menu).Length == 0) Directory.Delete(Menu);
    if (Directory.Exists(Target) && Directory.GetFileSystemEntries(Target).Length == 0) Directory.Delete(Target);
    MessageBox.Show("Print Agent desinstalado. Se conservó la configuración para una futura instalación.", Product);
  }

  /// <summary>
  /// Opens the installed agent with "--setup" through the shell. It is called from the form after a
  /// successful install when the launch box is checked.
  /// </summary>
  internal static void Launch()
  { Process.Start(new ProcessStartInfo(Agent, "--setup") { WorkingDirectory = Target, UseShellExecute = true }); }

  /// <summary>
  /// All three options start checked. The click handler runs Install on the UI thread and disables
  /// the button meanwhile. After success the button stays disabled and shows "Instalado"; after an
  /// error the message replaces the status text and the button is enabled again.
  /// </summary>
  private sealed class Installer : Form
  {
    private CheckBox startup, desktop, launch;
    private Button install;
    private Label status;
    internal Installer()
    {
      Text = "Instalar RennoVex Print Agent"; ClientSize = new System.Drawing.Size(560, 450);
      StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
      BackColor = System.Drawing.Color.White; Font = new System.Drawing.Font("Segoe UI", 10);
      Controls.Add(new Label { Text = "Imprime desde RennoVex", Left = 28, Top = 25, Width = 510,
        Height = 40, Font = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold) });
      Controls.Add(new Label { Text = "Print Agent para Windows · motor V2.1.0\nInstalación para este usuario, sin solicitar permisos de administrador.",
        Left = 30, Top = 80, Width = 490, Height = 58 });
      startup = new CheckBox { Text = "Iniciar Print Agent al entrar a Windows", Left = 30, Top = 155, Width = 490, Checked = true };
      desktop = new CheckBox { Text = "Crear acceso directo en el escritorio", Left = 30, Top = 192, Width = 490, Checked = true };
      launch = new CheckBox { Text = "Abrir configuración al terminar", Left = 30, Top = 229, Width = 490, Checked = true };
      Controls.AddRange(new Control[] { startup, desktop, launch });
      status = new Label { Text = "La configuración existente de V2 se conserva.\nPrimero instala la impresora con su controlador de Windows.", Left = 30, Top = 280, Width = 490, Height = 65 };
      Controls.Add(status);
      install = new Button { Text = "Instalar", Left = 360, Top = 370, Width = 165, Height = 48,
        BackColor = System.Drawing.Color.FromArgb(230, 82, 18), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
      install.Click += (sender, arguments) =>
      {
        install.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
          Install(startup.Checked, desktop.Checked);
          status.Text = "Instalación terminada. Selecciona tu impresora e imprime una prueba.";
          if (launch.Checked) Setup.Launch();
          install.Text = "Instalado";
        }
        catch (Exception error) { status.Text = error.Message; install.Enabled = true; }
        finally { Cursor = Cursors.Default; }
      };
      Controls.Add(install);
    }
  }
}
