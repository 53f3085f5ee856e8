/*
 * Wires the application's startup, exit and unhandled-exception events, caps the frame rate, and
 * builds the UI. At startup, each host init parameter is copied into the application resources
 * before MainPage becomes the root visual. When no debugger is attached, unhandled exceptions are
 * marked handled and reported to the hosting page as a JavaScript error.
 */
namespace Sand
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Ink;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	
	public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException; 

            System.Windows.Application.Current.Host.Settings.MaxFrameRate = 60;
            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Each parameter becomes a string resource keyed by its name, so a name already
            // present in Resources makes Add throw.
            foreach( KeyValuePair<string, string> kvp in e.InitParams ) 
                this.Resources.Add( kvp.Key, kvp.Value );
            
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception stays unhandled; otherwise reporting is
            // deferred through the dispatcher.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                e.Handled = true;
                Deployment.Current.Dispatcher.BeginInvoke( delegate 
                { 
                    ReportErrorToDOM( e ); 
                } );
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // This keeps the message inside the double-quoted JavaScript literal: He said "hi"
                // becomes He said 'hi', and CRLF becomes the two characters \n.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");
                // Any failure while reporting is swallowed by the empty catch.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
