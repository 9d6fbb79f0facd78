/*
 * Runs a tray-icon launcher that starts a bundled Node backend, waits for it to announce its
 * address, and opens that address in the browser. A named mutex allows one running instance, and
 * later launches signal a named event that the first instance polls on a 250 ms UI timer. The
 * backend's output lines prefixed READY| or ERROR| set volatile fields that timer ticks read on
 * the UI thread. With --smoke-test and a report path, the tray stays hidden, the backend's health
 * endpoint is called with its token, and PASS or FAILED is written to the report before exiting.
 * Exiting sends "shutdown" on stdin and kills the process tree after five seconds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal class JellieNotes : ApplicationContext {
    const string MutexName = "Local\\JellieNotes-PrivateDesktop";
    const string EventName = "Local\\JellieNotes-OpenDesktop";
    Process backend;
    NotifyIcon tray;
    System.Windows.Forms.Timer timer;
    EventWaitHandle openEvent;
    /// <summary>
    /// Written on the output reader thread and read by timer ticks on the UI thread.
    /// </summary>
    volatile string address, startupError;
    bool exiting, smoke;
    string report;
    [STAThread]
    static int Main(string[] args){
        bool created;
        // The mutex stays owned for the whole of Application.Run, so later launches take the
        // signalling branch until this instance ends.
        using (new Mutex(true, MutexName, out created)) {
            if (!created) {
                // Another instance owns the backend; ask it to open the desktop page instead.
                try { using (var handle = EventWaitHandle.OpenExisting(EventName)) handle.Set(); } catch {}
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                Application.Run(new JellieNotes(args));
                return 0;
            } catch (Exception exception) {
                MessageBox.Show(exception.Message, "JellieNotes could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
    JellieNotes(string[] args){
        // Smoke mode needs exactly two arguments with the first exactly "--smoke-test"; anything
        // else runs normally.
        smoke = args.Length==2 && args[0]=="--smoke-test";
        report = smoke ? Path.GetFullPath(args[1]) : null;
        // AutoReset, so one Set from a later launch is consumed by one WaitOne(0) and opens the
        // page once.
        openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open JellieNotes", null, delegate { Open(); });
        menu.Items.Add("Exit JellieNotes", null, delegate {
            if (MessageBox.Show("Exit JellieNotes? Any running transcription will stop and resume when you reopen the app.", "JellieNotes", MessageBoxButtons.YesNo) == DialogResult.Yes) ExitThread();
        });
        tray = new NotifyIcon {Text="JellieNotes — starting", Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath), ContextMenuStrip=menu, Visible=!smoke};
        tray.DoubleClick += delegate { Open(); };
        var info=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe"),
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop", "start.mjs") + "\"") {
            WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory, UseShellExecute=false, CreateNoWindow=true,
            RedirectStandardOutput=true, RedirectStandardError=true, RedirectStandardInput=true};
        // Keeps Node settings from the user's environment out of the bundled runtime.
        info.EnvironmentVariables.Remove("NODE_OPTIONS");
        backend=new Process{StartInfo=info, EnableRaisingEvents=true};
        backend.OutputDataReceived += delegate(object s, DataReceivedEventArgs e){
            // Substring(6) drops the six-character prefix, leaving the rest of the line as the
            // address.
            if (e.Data != null && e.Data.StartsWith("READY|")) address = e.Data.Substring(6);
            if (e.Data != null && e.Data.StartsWith("ERROR|")) startupError = e.Data.Substring(6);
        };
        // The handler is attached before reading begins so an early READY line is not missed;
        // stderr is read only to drain the pipe.
        backend.Start();
        backend.BeginOutputReadLine();
        backend.BeginErrorReadLine();
        var started=DateTime.UtcNow;
        bool opened=false;
        timer=new System.Windows.Forms.Timer{Interval=250};
        timer.Tick += delegate {
            if(exiting) return;
            // The backend exiting fails at any time, but the 70-second limit applies only until an
            // address has been opened.
            if(backend.HasExited || (!opened && (DateTime.UtcNow-started).TotalSeconds>70)){
                // Stopped so the modal error box cannot let further ticks show it again.
                timer.Stop();
                // HasExited can turn true before the output reader delivers the last lines;
                // WaitForExit() also waits for the output to end, so an ERROR line is not lost.
                if(backend.HasExited) backend.WaitForExit();
                var message=startupError ?? "The local engine could not start. Reinstall JellieNotes if restarting does not help.";
                if (smoke) File.WriteAllText(report, "FAILED: "+message); else MessageBox.Show(message,"JellieNotes",MessageBoxButtons.OK,MessageBoxIcon.Error);
                ExitThread();
                return;
            }
            // The opened flag makes the automatic open happen once; later opens come from the
            // menu, a double-click or the event.
            if(!opened && address!=null){
                opened=true;
                tray.Text="JellieNotes — private transcription";
                if(smoke){
                    try{
                        var uri=new Uri(address);
                        using(var client=new WebClient()){
                            client.Proxy=null;
                            // The token is the URL fragment minus its fifteen-character
                            // "#desktop-token=" prefix.
                            client.Headers["Authorization"]="Bearer "+uri.Fragment.Substring("#desktop-token=".Length);
                            // GetLeftPart(Authority) keeps scheme, host and port, dropping the
                            // path and fragment.
                            var json=client.DownloadString(uri.GetLeftPart(UriPartial.Authority)+"/api/health");
                            if(!json.Contains("\"processingMode\":\"local\"")) throw new Exception("Local mode was not enabled");
                            File.WriteAllText(report, "PASS: packaged launcher, bundled Node, private API, and automatic sign-in token verified");
                        }
                    } catch(Exception exception){File.WriteAllText(report,"FAILED: "+exception.Message);}
                    ExitThread();
                    return;
                }
                Open();
            }
            // If the address is not known yet, Open does nothing and the signal is still consumed.
            if(openEvent.WaitOne(0)) Open();
        };
        timer.Start();
    }
    // Mono's shell open of a URL fails on Unix, so the address goes to xdg-open there.
    void Open(){ if(address!=null) Process.Start(Environment.OSVersion.Platform==PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\""+address+"\""){UseShellExecute=false} : new ProcessStartInfo(address){UseShellExecute=true}); }
    protected override void ExitThreadCore(){
        // ExitThread can arrive from the menu, the timer or the framework, so the flag runs the
        // shutdown once.
        if(exiting) return;
        exiting=true;
        if(timer!=null) timer.Stop();
        try {
            if(backend!=null && !backend.HasExited) {
                backend.StandardInput.WriteLine("shutdown");
                backend.StandardInput.Flush();
                // After five seconds without a clean exit, taskkill /T /F ends the backend and its
                // child processes.
                if (!backend.WaitForExit(5000)) {
                    var kill = Process.Start(new ProcessStartInfo("taskkill", "/PID " + backend.Id + " /T /F"){UseShellExecute=false, CreateNoWindow=true});
                    kill.WaitForExit(5000);
                }
            }
        } catch{}
        // Reached even when stopping the backend throws, so the tray icon and event are always
        // released.
        if(tray!=null) tray.Dispose();
        if (openEvent != null) openEvent.Dispose();
        base.ExitThreadCore();
    }
}
