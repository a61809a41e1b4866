/*
 * Entry point that optionally shows a splash screen and creates a progress listener, hands the
 * parsed arguments to Updater, and returns its result code. Both optional parts are set up before
 * HandleCommandLineOptions runs and removed after it returns.
 */
using System;
using Telbezo.Evdavia.Update.OsInterface;
using System.Linq;

namespace Telbezo.Evdavia.Update
{
    public static class Program
    {
        private const string guiSwitch = "gui";
        private const string splashScreenSwitch = "splash";
        private static readonly int backColor = RGB(255,255,255); // white
        private static readonly int foreColor = RGB(20, 20, 20); // dark gray
        private static readonly int lineColor = RGB(192, 192, 192); // lighter gray
        

        /// <summary>
        /// Packs the channels COLORREF style, with red in the low byte. For example, RGB(192, 192,
        /// 192) gives 192 + 49152 + 12582912 = 12632256.
        /// </summary>
        private static int RGB(int red, int green, int blue)
        {
            return (red + (green << 8) + (blue << 16));
        }

        /// <summary>
        /// Program startup
        /// </summary>
        /// <param name="args">See <see ref="Updater"/> class for details</param>
        /// <returns>success code 0</returns>
        [MTAThread]
        public static int Main(string[] args)
        {
            bool usesSplashScreen = false;
            Arguments arguments = new Arguments(args);
            // Arguments stores "-splash" and a bare "splash" under the same key, so either form
            // turns the splash screen on.
            if (arguments.Contains(splashScreenSwitch))
            {
                NativeMethods.ShellShowSplashScreen(backColor, foreColor, lineColor);
                OsServicesInterface.ClearShell();
                usesSplashScreen = true;
            }

            ProgressEventListener progressEventListener = null;
            if (arguments.Contains(guiSwitch))
            {
                progressEventListener = new ProgressEventListener(true);
            }

            Updater updater = new Updater(arguments);

            // This returns 0 or -1. When the updater reaches its error screen it never returns, so
            // the cleanup below is not reached.
            int returnValue = updater.HandleCommandLineOptions();

            if(progressEventListener != null)
            {
                progressEventListener.Dispose();                
            }

            if (usesSplashScreen)
            {
                NativeMethods.ShellHideSplashScreen();
            }

            return returnValue;
        }
    }
}
