/*
 * Runs the Windows Forms message loop on a Player built from the command-line arguments.
 */
using System;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        Application.Run(new Player(args));
    }
}
