/*
 * Entry point that initializes WinForms application settings, then runs MainForm until it closes.
 */
using System.Windows.Forms;

namespace ALVELIO.Informes.Lanzador;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
