// Stand-in for DesktopInk.exe, the drawing app that the setup installs; the real app is not part
// of this repository. It opens one empty window and stays until that window is closed.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main() { Application.Run(new Form { Text = "DesktopInk" }); }
}
