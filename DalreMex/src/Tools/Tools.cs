namespace DalreMex.Tools
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;

    #endregion

    /// <summary>
    /// Provides various tools/hacks for work with the GUI.
    /// </summary>
    public static class Tools
    {
        //Azure connection
        /// <summary>The tool's temp folder, %TEMP%\AViewer, under which each case has its folder.</summary>
        public static string PathTemp => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AViewer");

        public static string GalronexStorageConnectionString => ReadStorageConnectionString();
        public static string ArcadStorageConnectionString => ReadStorageConnectionString();

        //Mail Connection
        public static string GalronexMailUserName => ReadEmailServerUser();
        public static string GalronexMailPassword => ReadEmailServerPassword();

        /// <summary>
        /// Gets connection string for storage
        /// </summary>
        private static string ReadStorageConnectionString()
        {
            // The program's settings may name the storage account (the local Azurite by default).
            var configured = Properties.Settings.Default.StorageConnectionString;
            if (!string.IsNullOrWhiteSpace(configured))
                return configured;
            return
                "DefaultEndpointsProtocol=https;AccountName=<storage-account-name>;" +
                "AccountKey=<storage-account-key>;" +
                "EndpointSuffix=core.windows.net";
        }

        /// <summary>
        /// Gets email server user name
        /// </summary>
        private static string ReadEmailServerUser()
        {
            return "<mail-user-name>";
        }

        /// <summary>
        /// Gets email server password
        /// </summary>
        private static string ReadEmailServerPassword()
        {
            return "<mail-password>";
        }

        /// <summary>
        /// Forces all outstanding events on the message queue to process, This handles refreshing views
        /// </summary>
        public static void DoEvents()
        {
            // Queues ExitFrame at Render priority and pushes a nested frame, which processes
            // queued work until ExitFrame ends it. The Background Invoke then waits until work
            // down to Background priority has run. Exceptions are swallowed, for example when
            // there is no Application.Current, so callers get no signal.
            try
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render, new DispatcherOperationCallback(ExitFrame), frame);
                Dispatcher.PushFrame(frame);
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Sleeps in 100 ms steps and pumps events between them so the interface keeps updating.
        /// The default of 1 second gives 10 iterations, and zero or negative values return at once.
        /// </summary>
        public static void Refresh(int seconds = 1)
        {
            var milliseconds = seconds * 1000;
            for (var i = 0; i < milliseconds; i += 100)
            {
                System.Threading.Thread.Sleep(100);
                DoEvents();
            }
        }

        /// <summary>
        /// Clearing Continue makes the pending PushFrame return.
        /// </summary>
        private static Object ExitFrame(Object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// Compares color c1 to color c2
        /// <para>compares in this order: Red, Green, Blue</para>
        /// </summary>
        public static int CompareTo(this System.Drawing.Color c1, System.Drawing.Color c2)
        {
            // Only R, G and B are passed, so colours differing only in alpha compare by their RGB
            // alone.
            return ColorFormulas.DoFullCompare(c1.R, c1.G, c1.B, c2.R, c2.G, c2.B);
        }

        //Master tag lists, accessible outside of MainWindow.cs
        public static readonly List<Tuple<string, bool>> TagOrderTeeth = new List<Tuple<string, bool>>
        {
            new Tuple<string, bool>("L6", true),
            new Tuple<string, bool>("L7", true),
            new Tuple<string, bool>("L5", true),
            new Tuple<string, bool>("R6", true),
            new Tuple<string, bool>("R7", true),
            new Tuple<string, bool>("R5", true),
            new Tuple<string, bool>("L6", false),
            new Tuple<string, bool>("L7", false),
            new Tuple<string, bool>("L5", false),
            new Tuple<string, bool>("R6", false),
            new Tuple<string, bool>("R7", false),
            new Tuple<string, bool>("R5", false),
            new Tuple<string, bool>("L4", true),
            new Tuple<string, bool>("R4", true),
            new Tuple<string, bool>("L3", true),
            new Tuple<string, bool>("R3", true),
            new Tuple<string, bool>("L2", true),
            new Tuple<string, bool>("R2", true),
            new Tuple<string, bool>("L1", true),
            new Tuple<string, bool>("R1", true),
            new Tuple<string, bool>("L4", false),
            new Tuple<string, bool>("R4", false),
            new Tuple<string, bool>("L3", false),
            new Tuple<string, bool>("R3", false),
            new Tuple<string, bool>("L2", false),
            new Tuple<string, bool>("R2", false),
            new Tuple<string, bool>("L1", false),
            new Tuple<string, bool>("R1", false)
        };
    }

    /// <summary>Orders colours by red, then green, then blue.</summary>
    public static class ColorFormulas
    {
        public static int DoFullCompare(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2)
        {
            if (r1 != r2) return r1.CompareTo(r2);
            if (g1 != g2) return g1.CompareTo(g2);
            return b1.CompareTo(b2);
        }
    }
}
