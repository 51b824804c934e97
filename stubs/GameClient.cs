// Stand-in for the game client (bin/AOgame.exe); not the real game. It records its arguments
// and working folder to AOgame.args.txt beside itself and keeps a window open until closed.
using System;
using System.IO;
using System.Windows.Forms;

static class GameClient
{
    [STAThread]
    static void Main(string[] args)
    {
        string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "AOgame.args.txt"),
            "args: " + string.Join(" ", args) + "\ncwd: " + Environment.CurrentDirectory + "\n");
        Application.Run(new Form { Text = "AOgame stand-in", Width = 320, Height = 200 });
    }
}
