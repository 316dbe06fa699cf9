/*
 * Starts the installer's window with the options parsed from the command-line arguments.
 */
using System.Windows.Forms;

namespace P5RAccessInstaller;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(Options.Parse(args)));
    }
}
