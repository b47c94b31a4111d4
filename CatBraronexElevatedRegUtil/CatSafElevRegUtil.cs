/*
 * Applies command-line options to the CatBraronex registry key under HKEY_LOCAL_MACHINE and
 * starts, stops or restarts a Windows service, showing a small progress window while it works. All
 * of the work runs synchronously in the form's Load handler. That handler walks the arguments left
 * to right, writes one registry value for each option that takes a value, and drives the service
 * through a ServiceController built in the constructor. A failed option is reported in its own
 * message box and the walk continues, and the application exits as soon as the walk ends.
 * EventLogging, MaximumLogSize and LogFile are the values Logger reads back to decide where and
 * how much to log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using CatBraronexElevatedRegUtil.Properties;
using System.ServiceProcess;
using System.IO;

namespace CatBraronexElevatedRegUtil
{
    public class CatSafElevRegUtil : Form
    {
        /// <summary>
        /// The ServiceController is created in the constructor before InitializeComponent, so it
        /// exists by the time Dispose runs with disposing true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                service.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed 430×64 window with a status label and a progress bar stretched left to
        /// right; clicks on both the form and the bar go to progressBar1_Click, which does nothing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CatSafElevRegUtil));
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(174, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Saving settings...";
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(12, 33);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(406, 19);
            this.progressBar1.TabIndex = 3;
            this.progressBar1.Click += new System.EventHandler(this.progressBar1_Click);
            // 
            // CatSafElevRegUtil
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(430, 64);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CatSafElevRegUtil";
            this.Text = "Jalsavex Braronex Service";
            this.Load += new System.EventHandler(this.CatSafElevRegUtil_Load);
            this.Click += new System.EventHandler(this.progressBar1_Click);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Label label1;

        private ProgressBar progressBar1;

        /// <summary>
        /// Controller for the service that -start, -stop and -restart act on; the form owns it and
        /// disposes it in Dispose.
        /// </summary>
        private ServiceController service;

        /// <summary>
        /// The service controller is built before the designer code runs, so it is ready when Load
        /// fires after construction.
        /// </summary>
        public CatSafElevRegUtil()
        {
            

            Debugger.Log(5, "SAF", "CatSafElevRegUtil() Started...");

            service = new ServiceController("Jalsavex Braronex Database Service");

            InitializeComponent();
        }

        private void CatSafElevRegUtil_Load(object sender, EventArgs e)
        {
            Debugger.Log(5, "SAF", "--- CatSafElevRegUtil Loading ....");
            // GetCommandLineArgs includes the executable path as args[0]; it matches no case and
            // is skipped like any unknown argument.
            string[] args = Environment.GetCommandLineArgs();

            Debugger.Log(5, "SAF", "number of arguments found : " + args.Count());

            // Every handled option steps twice. For example, "app.exe -logsize 20 -start" has four
            // arguments, so Maximum is 4, and the two steps each from -logsize and -start reach 4.
            // Options without a value still step twice, so the bar can reach its maximum early,
            // where PerformStep stops at Maximum.
            progressBar1.Maximum = args.Count();
            progressBar1.Step = 1;

            try
            {
                // CreateSubKey opens the key or creates it. Writing under HKEY_LOCAL_MACHINE needs
                // administrator rights, and if that fails the outer catch runs and no option is
                // processed.
                RegistryKey braronexKey =
                    Registry.LocalMachine.CreateSubKey("SOFTWARE\\Jalsavex\\CatBraronex");

                RegistryKey connections = braronexKey.CreateSubKey("DSS Connections");


                // Handlers that take a value advance i themselves with ++i, so that value is not
                // read as an option on the next pass.
                for (int i = 0; i < args.Count(); i++)
                {
                    Debugger.Log(5, "SAF", "Arg = " + args[i]);
                    Logger.Log(LogLevel.Info, "Braronex.RegUtil Arg[" + i + "]" + args[i]);

                    switch (args[i])
                    {
                        // A nonzero value turns on Windows event logging in Logger.LogToWindows;
                        // Convert.ToInt32 throws on non-numeric text, which the catch below
                        // reports.
                        case "-wineventlog":
                            Logger.Log(LogLevel.Info, "Braronex.RegUtil [wineventlog] found");

                            progressBar1.PerformStep();
                            try
                            {
                                // If the option is last, args[++i] throws with i already past
                                // the end, so the catch shows no value.
                                braronexKey.SetValue("EventLogging", Convert.ToInt32(args[++i]), RegistryValueKind.DWord);
                            }
                            catch(Exception)
                            {
                                MessageBox.Show("Could not write EventLogging setting: " + args.ElementAtOrDefault(i), "Error",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            progressBar1.PerformStep();
                            break;
                        // Megabytes at which Logger trims its file. For example, "-logsize 20"
                        // stores DWORD 20, and Logger raises values below 1 to 1.
                        case "-logsize":
                            Logger.Log(LogLevel.Info, "Braronex.RegUtil [logsize] found as [" + args.ElementAtOrDefault(i + 1) + "]");

                            progressBar1.PerformStep();
                            try
                            {
                                Logger.Log(LogLevel.Info,"Trying Braronex.RegUtil [MaximumLogSize]...");
                                braronexKey.SetValue("MaximumLogSize", Convert.ToInt32(args[++i]), RegistryValueKind.DWord);
                            }
                            catch (Exception)
                            {
                                Logger.Log(LogLevel.Warning, "Braronex.RegUtil [Could not write MaximumLogSize setting]!");
                                MessageBox.Show("Could not write MaximumLogSize setting: " + args.ElementAtOrDefault(i), "Error",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            progressBar1.PerformStep();
                            break;
                        case "-logfile":
                            Logger.Log(LogLevel.Info, "Braronex.RegUtil [logfile] " + args.ElementAtOrDefault(i + 1) + "\n");

                            progressBar1.PerformStep();

                            try
                            {
                                // If -logfile is the last argument, args[i + 1] throws before ++i
                                // runs, so the message shows "-logfile" itself. A path that
                                // GetFullPath rejects fails after ++i, so the message shows the
                                // path.
                                Debugger.Log(5, "SAF", "setting logfile in registry as" + args[i + 1]);
                                // Stored as an absolute path resolved against this process's
                                // current directory, so Logger's own GetFullPath leaves it
                                // unchanged.
                                braronexKey.SetValue("LogFile", System.IO.Path.GetFullPath(args[++i]), RegistryValueKind.String);
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Could not write LogFile setting: " + args[i], "Error",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            progressBar1.PerformStep();
                            break;
                        // Stored as a DWORD with no range check. If -tcpport is the last argument,
                        // the debug line throws before ++i, and the message shows the preceding
                        // argument and "-tcpport".
                        case "-tcpport":
                            Logger.Log(LogLevel.Info, "Braronex.RegUtil [tcpport] [" + args.ElementAtOrDefault(i + 1) + "]");

                            progressBar1.PerformStep();
                            try
                            {
                                // A bad port throws after ++i, so the catch shows the option and
                                // its value as args[i-1] and args[i].
                                Debugger.Log(5, "SAF", "tcp port " + args[i + 1]);
                                braronexKey.SetValue("TcpPort", Convert.ToInt32(args[++i]), RegistryValueKind.DWord);
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Could not write connection setting: " + args[i-1] + ":" + args[i], "Error",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            progressBar1.PerformStep();

                            break;
                        
                        case "-start":
                            Debugger.Log(5, "SAF", " -- SERVICE STARTED -- \n");

                            progressBar1.PerformStep();
                            try
                            {
                                // -start acts only when the service is Stopped and does not wait
                                // for it to reach Running; the service is left as it is in any
                                // other state.
                                if (service.Status == ServiceControllerStatus.Stopped)
                                {
                                    service.Start();
                                }
                            }
                            catch (Exception serviceException)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine(serviceException.StackTrace);
                                Debugger.Log(5, "SAF", sb.ToString());
                                MessageBox.Show("Unable to start the service. " + serviceException.Message, "Warning",
                                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            progressBar1.PerformStep();
                            break;
                        case "-stop" :
                            Debugger.Log(5, "SAF", " -- SERVICE STOPPED -- \n");
                            progressBar1.PerformStep();
                            try
                            {
                                // -stop acts only when the service is Running and returns without
                                // waiting for it to stop.
                                if (service.Status == ServiceControllerStatus.Running)
                                {
                                    service.Stop();
                                }
                            }
                            catch (Exception serviceException)
                            {
                               MessageBox.Show("Unable to stop the service. " + serviceException.Message, "Warning",
                                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            progressBar1.PerformStep();
                            break;

                        // Unlike -start and -stop, -restart waits up to 60 seconds for each
                        // transition, and WaitForStatus throws on timeout, which the catch
                        // reports. A service that is neither Running nor Stopped is left alone.
                        // The second step is inside the try and there is none after the catch, so
                        // a failure leaves the bar short.
                        case "-restart":
                            progressBar1.PerformStep();
                            try
                            {
                                if (service.Status == ServiceControllerStatus.Running)
                                {
                                    service.Stop();
                                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                                }
                             
                                progressBar1.PerformStep();
                                if (service.Status == ServiceControllerStatus.Stopped)
                                {
                                    service.Start();
                                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                                }
                            }
                            catch (Exception serviceException)
                            {
                                MessageBox.Show("Unable to restart the service. " + serviceException.Message, "Warning",
                                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            break;

                    }

                }
                // Commits the written values to the registry store before the keys are closed.
                braronexKey.Flush();
                connections.Close();
                braronexKey.Close();
            }
            catch (Exception exception)
            {
                // Reached mainly when the key cannot be opened or created, because each option's
                // errors are caught inside the loop.
                MessageBox.Show("Could not write registry settings: " + exception.Message, "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            
            // Exits whether or not the writes succeeded; the message boxes are the only report of
            // failures.
            Application.Exit();
        }

        private void progressBar1_Click(object sender, EventArgs e)
        {

        }

    }
}
