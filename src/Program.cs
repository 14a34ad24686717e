/*
 * Chooses what to clean from the command line: no arguments cleans both scopes in the progress
 * window, /m and /u choose the machine or user scope, and /s runs without any window.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TorraDor
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      // A bare launch can never be silent, so it always shows the window. "/u /s" cleans users
      // silently, while "/s" alone selects neither scope and runs a silent Clean that only logs.
      bool both = args.Length == 0;
      var machine = both || args.Contains("/m");
      var user = both || args.Contains("/u");
      if (!both && args.Contains("/s"))
        Cleaner.Clean(machine, user, true);
      else
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Progress(machine, user));
      }
    }
  }
}
