// The jobs of src/Setup.cs, run as the program joins them. Run this process with HOME and TMPDIR
// at a fresh folder and a display (README).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SetupTests
{
  private static readonly string Out = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
  private static readonly string Home = Environment.GetEnvironmentVariable("HOME");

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
}
