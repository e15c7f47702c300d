/*
 * Picks a role from the command line. Arguments other than a lone sign-in flag or an update
 * restart run a privileged desktop mode and exit with code 1 on failure. Otherwise a per-user
 * named event allows one window per user. Later launches signal that event and exit, while the
 * first launch starts the privileged desktop and runs the main window.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;

static class Client {
    [STAThread]
    static void Main(string[] args) {
        bool signIn = args.Length > 0 && args[args.Length - 1] == "--at-sign-in";
        bool update = StartupUpdate.IsRestart(args, signIn);
        // A lone "--at-sign-in" or an update restart falls through to the window path, and any
        // other argument list selects privileged mode.
        if (args.Length > 0 && !update && (args.Length != 1 || !signIn)) {
            try {
                PrivilegedDesktop.RunMode(args);
            } catch (Exception error) {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    if (identity.IsSystem) PrivilegedDesktop.LogFailure(error);
                    else MessageBox.Show(error.Message, "Almetia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Environment.ExitCode = 1;
            }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string eventName;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                eventName = "Local\\Almetia.Open." + Platform.Sid(identity);
            EventWaitHandle existing;
            // An existing instance is signalled only for manual launches, and a sign-in launch
            // exits silently.
            if (Platform.TryOpenEvent(eventName, out existing)) {
                using (existing) if (!signIn) existing.Set();
                return;
            }
            if (!update && !StartupUpdate.AllowStartup(signIn)) return;
            bool first;
            using (EventWaitHandle open = Platform.CreateEvent(eventName, out first)) {
                // Another launch can create the event between the open check and here, so this
                // repeats the signal-and-exit path.
                if (!first) {
                    if (!signIn) open.Set();
                    return;
                }
                using (PrivilegedDesktop desktop = PrivilegedDesktop.Start())
                    Application.Run(new MainWindow(desktop, signIn, open));
            }
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Almetia | Startup failed",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
}
