using System;
using System.Windows;

namespace DataCollection
{
    /// <summary>
    /// The dialog's start: the settings app runs this exe; its startup shows the dialog, which
    /// returns when it closes.
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.Startup += (s, e) =>
            {
                new NotifierWindow().ShowWindow();
                app.Shutdown();
            };
            app.Run();
        }
    }
}
