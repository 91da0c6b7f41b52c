// Stand-in for the RennoVex print agent, which is another program that this repository does not
// hold. Setup.exe embeds this build as "agent"; it opens one small window showing the arguments it
// was started with and runs until it is closed or killed.
using System;
using System.Windows.Forms;

internal static class Agent
{
  [STAThread]
  private static void Main(string[] args)
  {
    var window = new Form { Text = "RennoVexPrintAgent " + string.Join(" ", args), Width = 360, Height = 120 };
    window.Controls.Add(new Label { Text = "Argumentos: " + string.Join(" ", args), Dock = DockStyle.Fill });
    Application.Run(window);
  }
}
