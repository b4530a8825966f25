/*
 * Starts a Windows Forms VPN client as a single running instance. Main takes a named mutex without
 * waiting and also probes the show-window pipe; a launch that lacks the mutex, or finds the pipe
 * already answering, writes one byte to that pipe and exits. The owning process records its id in
 * a file, hooks exception and exit handlers, runs stale-network cleanup and boot-task setup in the
 * background, starts a pipe listener thread and runs the first window inside an application
 * context. Show requests set the shared _showRequested flag and reach the UI thread through a
 * hidden control, with an Idle handler serving any flag left pending. On exit, Main's finally
 * block stops the listener, deletes the owner file, runs network cleanup at most once (ProcessExit
 * can also trigger it) and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VPNClient
{
    static class Program
    {
        #region Instance coordination

        // Only one instance may run at a time. The first instance listens on a named pipe; every later
        // launch connects to that pipe and asks the existing instance to show its window.
        private static Mutex _mutex;
        /// <summary>
        /// True only while this process holds the mutex; ReleaseMutexSafely checks it because
        /// releasing a mutex the thread does not own throws.
        /// </summary>
        private static bool _ownsMutex;
        /// <summary>
        /// Stays 0 until exit cleanup begins, then becomes 1; it is an int so Interlocked.Exchange
        /// can flip it atomically.
        /// </summary>
        private static int _exitCleanupStarted;
        /// <summary>
        /// Holds the owning process id as text; WriteOwnerFile writes it, Main's finally deletes it
        /// and IsOwnerAlive reads it.
        /// </summary>
        private static readonly string OwnerFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNClient", "instance.owner");
        /// <summary>
        /// These names are shared across processes, so every build must use the same strings to
        /// detect an instance that is already running.
        /// </summary>
        private const string APP_MUTEX_NAME = "VPN_VIET_NAM_SINGLE_INSTANCE_MUTEX_V2";
        private const string APP_PIPE_NAME = "VPN_VIET_NAM_SHOW_WINDOW_PIPE_V2";
        private const string APP_MUTEX_OWNER_KEY = "VPN_VIET_NAM_SINGLE_INSTANCE_OWNER";

        internal static bool ExitCleanupStarted
        {
            // Volatile.Read returns the value most recently written by any thread, so callers on
            // other threads see shutdown as soon as it starts.
            get { return Volatile.Read(ref _exitCleanupStarted) != 0; }
        }

        private static void CleanupOnExitOnce()
        {
            // Exchange returns the previous value, so only the first caller proceeds; for example,
            // Main's finally turns 0 into 1 and runs cleanup, and a later ProcessExit sees 1 and
            // returns at once.
            if (Interlocked.Exchange(ref _exitCleanupStarted, 1) != 0) return;
            var sw = Stopwatch.StartNew();
            try
            {
                NetworkCleanup.PerformFullCleanup();
            }
            catch (Exception ex)
            {
                AppLog.Error("EXIT", "cleanup failed: " + ex);
            }
            finally
            {
                AppLog.Info("EXIT", "cleanup finished; elapsedMs=" + sw.ElapsedMilliseconds);
            }
        }

        #endregion

        [STAThread]
        static void Main(string[] args)
        {
            var startupClock = Stopwatch.StartNew();
            bool owner = false;
            try
            {
                // The mutex is created unowned and WaitOne(0) then tries to take it without
                // blocking, returning false at once if another process holds it.
                _mutex = new Mutex(false, APP_MUTEX_NAME);
                try { _ownsMutex = _mutex.WaitOne(0); }
                catch (AbandonedMutexException) { _ownsMutex = true; } // a previous instance died without releasing it
                // Holding the mutex is not enough: if the pipe answers within 100 ms, another
                // instance is already serving, so this launch becomes secondary even with
                // _ownsMutex true.
                owner = _ownsMutex && !IsShowPipeServed();
                AppLog.Info("STARTUP", "pid=" + Process.GetCurrentProcess().Id + "; mutexOwned=" + _ownsMutex);
            }
            catch (AbandonedMutexException)
            {
                AppLog.Warning("STARTUP", "a previous instance exited abnormally; continuing");
                owner = true;
            }
            catch (Exception ex)
            {
                // Any other failure ends startup here, before the try whose finally performs
                // cleanup, so no network cleanup or owner-file work happens.
                AppLog.Warning("STARTUP", "the single-instance mutex could not be opened: " + ex.Message);
                MessageBox.Show("Không thể khởi tạo phiên ứng dụng: " + ex.Message, "VPN Viet Nam");
                return;
            }

            if (!owner)
            {
                AppLog.Info("STARTUP", "another instance is running; asking it to show its window");
                bool shown = NotifyExistingInstance();
                // Released even on this path, because the pipe check can make this process
                // secondary while it still holds the mutex.
                ReleaseMutexSafely();
                if (!shown)
                {
                    AppLog.Warning("STARTUP", "the running instance did not respond to the show request");
                    try
                    {
                        MessageBox.Show("VPN Viet Nam đang chạy nhưng chưa phản hồi.\n\nVui lòng đợi vài giây rồi thử lại.",
                            "VPN Viet Nam", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch { }
                }
                return;
            }
            // Written only after ownership is settled, so a secondary launch never overwrites the
            // owner's id.
            WriteOwnerFile();
            bool runningAsAdmin = IsRunAsAdministrator();
            AppLog.Info("STARTUP", runningAsAdmin
                ? "running as Administrator - TUN mode available"
                : "running without Administrator rights - proxy mode only");

            bool startMinimized = HasMinimizedSwitch(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to Application_ThreadException instead of
            // ending the process.
            Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);

            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.ApplicationExit += Application_ApplicationExit;
            NetworkCleanup.RegisterShutdownHandlers();
            // Kept off the startup path; a saved live connection is left to tunnel recovery.
            Task.Run(() =>
            {
                try
                {
                    // Failures are logged inside the task because nothing awaits it.
                    var saved = StateManager.LoadState();
                    if (saved != null && saved.IsConnected)
                        AppLog.Info("STARTUP", "deferring stale-state cleanup to tunnel recovery; saved connection exists");
                    else
                        NetworkCleanup.RemoveStaleNetworkState();
                }
                catch (Exception ex) { AppLog.Warning("STARTUP", "the startup cleanup failed: " + ex.Message); }
            });
            Task.Run(() =>
            {
                // Checking first means later starts skip reinstalling; a failure is only logged
                // and startup continues.
                try { if (!NetworkCleanup.IsBootCleanupTaskInstalled()) NetworkCleanup.InstallBootCleanupTask(); }
                catch (Exception ex) { AppLog.Warning("STARTUP", "setting up the boot cleanup task failed: " + ex.Message); }
            });
            // Last call at the very end of process life.
            AppDomain.CurrentDomain.ProcessExit += delegate { CleanupOnExitOnce(); };

            // A control created on the UI thread, used by the pipe thread to marshal show requests.
            _uiDispatcher = new Control();
            // BeginInvoke on a control needs a window handle, and creating it here ties the
            // control to this UI thread; StartPipeServer must run after this line because the
            // listener calls BeginInvoke on it.
            var discardUiHandle = _uiDispatcher.Handle; // force handle creation on this thread

            // Picks up a show request that arrived while no window could take it yet.
            Application.Idle += (sender, e) =>
            {
                // Exchange clears the flag as it reads it, so a parked request is served once; if
                // there is still no window, BringWindowToFront parks it again and the next Idle
                // retries.
                if (Interlocked.Exchange(ref _showRequested, 0) != 0)
                    BringWindowToFront();
            };
            // Started only after _uiDispatcher exists, since the listener thread marshals every
            // request through it.
            StartPipeServer();

            try
            {
                AppLog.Info("STARTUP", "deciding which window to open");
                var firstWindow = new Form1();
                firstWindow.StartMinimized = startMinimized;
                firstWindow.SkipAutoLogin = true;
                // Once the window is on screen, restore the previous session.
                firstWindow.Shown += async delegate
                {
                    AppLog.Info("STARTUP", "first window shown; pid="
                        + Process.GetCurrentProcess().Id
                        + "; elapsedMs=" + startupClock.ElapsedMilliseconds);
                    // The handler is async void, so an exception thrown after this await is posted
                    // to the UI thread's exception path rather than caught by the surrounding try.
                    await firstWindow.RestoreStartupSessionAsync();
                };
                AppLog.Info("STARTUP", string.Format("the login window was ready in {0} ms", startupClock.ElapsedMilliseconds));
                // Run blocks until the context ends the message loop; the context is also stored
                // on the window so it can reach it, and the finally block runs only after Run
                // returns.
                Application.Run(firstWindow.Context = new AppContext(firstWindow));
            }
            catch (Exception applicationException)
            {
                AppLog.Error("STARTUP", "startup failed: "
                    + applicationException.Message + "\n" + applicationException.StackTrace);
                try
                {
                    MessageBox.Show("Lỗi khởi động ứng dụng:\n\n" + applicationException.Message
                        + "\n\nChi tiết đã được ghi vào vpnclient.log.",
                        "VPN Viet Nam - Lỗi khởi động", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
            }
            finally
            {
                // The listener stops first so no new requests are marshalled; the mutex is
                // released last, so a launch during shutdown cannot become owner before cleanup
                // finishes.
                StopPipeServer();
                DeleteOwnerFile();
                CleanupOnExitOnce();
                try { HttpClientProvider.Dispose(); } catch { }
                ReleaseMutexSafely();
            }
        }

        #region Instance coordination

        // The owner recorded in the file is only a hint; the mutex is the authority.
        private static bool IsOwnerAlive()
        {
            try
            {
                int pid;
                // Any failure gives false: a missing file, text that is not a positive number, an
                // exited process, an inaccessible module, or a process running a different
                // executable; for example, file "1234" naming a live process 1234 from another
                // program yields false.
                if (!int.TryParse(File.ReadAllText(OwnerFile).Trim(), out pid) || pid <= 0) return false;
                using (Process p = Process.GetProcessById(pid))
                {
                    if (p.HasExited) return false;
                    return string.Equals(p.MainModule.FileName, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        private static void WriteOwnerFile()
        {
            try
            {
                string dir = Path.GetDirectoryName(OwnerFile);
                // The folder is created on first run; all failures are swallowed, so startup never
                // depends on the file.
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(OwnerFile, Process.GetCurrentProcess().Id.ToString());
            }
            catch { }
        }

        private static void DeleteOwnerFile()
        {
            try { if (File.Exists(OwnerFile)) File.Delete(OwnerFile); }
            catch { }
        }

        // Mono's named mutex is per process: a show-window pipe that already answers means another instance runs.
        private static bool IsShowPipeServed()
        {
            try
            {
                // Connect waits at most 100 ms, and connecting without writing counts as served;
                // the running listener still wakes, reads nothing and flags a show request.
                using (var pipe = new NamedPipeClientStream(".", APP_PIPE_NAME, PipeDirection.Out))
                    pipe.Connect(100);
                return true;
            }
            catch { return false; }
        }

        // Returns true once the request was written to the running instance's pipe. Tries up to five times,
        // because the running instance may not have started its pipe listener yet.
        private static bool NotifyExistingInstance()
        {
            // Each try waits up to 1000 ms to connect and then sleeps 300 ms after a failure, so
            // five failures take about 5 × 1300 = 6500 ms before false is returned.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", APP_PIPE_NAME, PipeDirection.Out))
                    {
                        pipe.Connect(1000);
                        // The listener does not inspect the bytes; any connection counts as one
                        // show request.
                        byte[] request = new byte[] { 1 };
                        pipe.Write(request, 0, request.Length);
                        pipe.Flush();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warning("STARTUP", "could not signal the running instance (try " + attempt + "): " + ex.Message);
                    Thread.Sleep(300);
                }
            }
            return false;
        }

        // Background thread that waits for a second process to ask us to show the window, then delivers that
        // request to the UI thread instead of changing control state from the pipe thread.
        private static Thread _pipeThread;
        /// <summary>
        /// Volatile so the listener loop sees the false that StopPipeServer sets from the UI
        /// thread.
        /// </summary>
        private static volatile bool _pipeListening;
        /// <summary>
        /// 1 means a show request is pending; the pipe thread or BringWindowToFront sets it, and
        /// whoever serves it clears it with Exchange.
        /// </summary>
        private static int _showRequested;
        private static Control _uiDispatcher;

        private static void StartPipeServer()
        {
            _pipeListening = true;
            _pipeThread = new Thread(new ThreadStart(delegate
            {
                while (_pipeListening)
                {
                    try
                    {
                        // MaxAllowedServerInstances lets each pass create a fresh server even
                        // while earlier handles still linger; one connection is served per pass
                        // and the stream is disposed afterwards.
                        using (var server = new NamedPipeServerStream(APP_PIPE_NAME, PipeDirection.In,
                            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte))
                        {
                            // Blocks until a client connects; at shutdown the dummy connection
                            // from StopPipeServer unblocks it, and the check below ends the loop.
                            server.WaitForConnection();
                            if (!_pipeListening) break;
                            byte[] req = new byte[16];
                            // Up to 16 bytes are read and the count is ignored, so an empty
                            // connection is handled like a real request.
                            server.Read(req, 0, req.Length);
                            Interlocked.Exchange(ref _showRequested, 1);
                            // The flag is set before posting, so whichever of this callback and
                            // the Idle handler exchanges first sees 1 and raises the window; the
                            // other sees 0, and one request raises the window once.
                            _uiDispatcher.BeginInvoke(new Action(delegate
                            {
                                if (Interlocked.Exchange(ref _showRequested, 0) != 0) BringWindowToFront();
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warning("IPC", "the show-window listener failed: " + ex.Message);
                        // The pause keeps a repeatedly failing server creation from spinning the
                        // thread.
                        Thread.Sleep(200);
                    }
                }
            }));
            // A background thread does not keep the process alive if the listener is never
            // unblocked.
            _pipeThread.IsBackground = true;
            _pipeThread.Name = "ShowWindowPipe";
            _pipeThread.Start();
        }

        private static void StopPipeServer()
        {
            // The flag is cleared before the dummy connect so the woken listener breaks out; with
            // no listener, Connect times out after 300 ms and the exception is swallowed.
            _pipeListening = false;
            try
            {
                using (var dummy = new NamedPipeClientStream(".", APP_PIPE_NAME, PipeDirection.Out))
                    dummy.Connect(300);
            }
            catch { }
        }

        private static void BringWindowToFront()
        {
            try
            {
                Form target = null;
                // The first Form2 found wins at once; otherwise the first live form seen is kept.
                foreach (Form f in Application.OpenForms)
                {
                    if (f == null || f.IsDisposed) continue;
                    // Always prefer the authenticated window over the login window.
                    if (f is Form2) { target = f; break; }
                    if (target == null) target = f; // fallback: any open form (the login window)
                }
                if (target == null)
                {
                    // No window exists yet: park the request so the Idle handler raises the window later.
                    Interlocked.Exchange(ref _showRequested, 1);
                    return;
                }
                Action show = delegate
                {
                    try
                    {
                        Form1 login = target as Form1;
                        // The login window runs its own restore step before the general
                        // un-minimize and activate.
                        if (login != null) login.RestoreFromLaunchRequest();
                        if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal;
                        target.ShowInTaskbar = true;
                        target.Show();
                        target.BringToFront();
                        target.Activate();
                    }
                    catch { }
                };
                // Both callers here run on the UI thread; the BeginInvoke branch covers a target
                // owned by another thread and skips it when that window has no handle or is
                // disposed.
                if (target.InvokeRequired)
                {
                    try
                    {
                        if (!target.IsHandleCreated || target.IsDisposed)
                            return;
                        target.BeginInvoke(show);
                    }
                    catch (Exception ex) { AppLog.Warning("IPC", "the window could not be brought to front: " + ex.Message); }
                }
                else show();
            }
            catch (Exception ex) { AppLog.Warning("IPC", "the window could not be brought to front: " + ex.Message); }
        }

        private static void ReleaseMutexSafely()
        {
            try
            {
                if (_mutex != null)
                {
                    try
                    {
                        // The finally disposes and nulls the mutex whether or not the release
                        // succeeded, so a second call does nothing.
                        if (_ownsMutex) _mutex.ReleaseMutex();
                    }
                    finally
                    {
                        _ownsMutex = false;
                        _mutex.Dispose();
                        _mutex = null;
                    }
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Is the argument list asking for a background start?
        /// Accepts the spellings --minimized, /minimized and -minimized.
        /// </summary>
        private static bool HasMinimizedSwitch(string[] args)
        {
            // Matching is exact and case-sensitive, so "--Minimized" does not count; a null or
            // empty list gives false.
            if (args == null) return false;
            foreach (string a in args)
            {
                if (a == "--minimized" || a == "/minimized" || a == "-minimized")
                    return true;
            }
            return false;
        }

        private static bool IsRunAsAdministrator()
        {
            try
            {
                // Any failure is logged and treated as not being an administrator, so only proxy
                // mode is reported.
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                AppLog.Warning("STARTUP", "the administrator check failed: " + ex.Message);
                return false;
            }
        }

        static void Application_ApplicationExit(object sender, EventArgs e)
        {
            AppLog.Info("EXIT", "the application is exiting");
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Guards against null event args so the handler can still log and show a message.
            System.Exception ex = e != null ? e.Exception : null;
            string message = ex != null ? ex.Message : "Unknown error";
            string trace = ex != null ? (ex.StackTrace ?? "") : "";

            AppLog.Error("UI", message + "\n" + trace);

            try
            {
                MessageBox.Show("Lỗi không xử lý được:\n\n" + message +
                               "\n\nChi tiết đã được ghi vào vpnclient.log.",
                               "VPN Viet Nam - Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case nothing is logged or shown.
            Exception ex = e != null ? e.ExceptionObject as Exception : null;
            if (ex == null) return;

            AppLog.Error("FATAL", ex.Message + "\n" + ex.StackTrace);

            try
            {
                MessageBox.Show("Lỗi nghiêm trọng:\n\n" + ex.Message +
                               "\n\nỨng dụng sẽ đóng. Chi tiết đã được ghi vào vpnclient.log.",
                               "VPN Viet Nam - Lỗi nghiêm trọng", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
