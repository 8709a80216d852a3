using System;
using System.Windows.Forms;

internal static class Program
{
    //The URL to load comes as the single argument.
    [STAThread]
    private static void Main(string[] args)
    {
        // An empty first argument counts as missing; both open about:blank.
        var url = args.Length > 0 && args[0].Length > 0 ? args[0] : "about:blank";
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Shell(url));
    }
}
