/*
 * Holds shared test plumbing: a base class that resets the user folder and serial link settings
 * before each test, launchers for built programs and for the scripted device on a pty, one STA
 * thread that runs all WinForms work, and a timer that answers modal dialogs on that thread.
 * Parallel runs are off for the assembly because the tests share the user folder, the static
 * AComPort settings and the one Ui thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaRia.Tests
{
    /// <summary>Each test starts with an empty user folder and the serial link's defaults.</summary>
    public abstract class UserFolderTest
    {
        protected UserFolderTest()
        {
            // Only files directly in the folder are removed; subfolders stay. The AComPort
            // settings are static and would otherwise carry over from the previous test.
            foreach (string file in Directory.GetFiles(AUserFile.GetBasePath())) File.Delete(file);
            AComPort.AutoConfigPort = true;
            AComPort.DebugMode = false;
        }

        protected static void WriteUserFile(string name, params string[] lines)
        {
            // Each argument becomes one line of the file.
            File.WriteAllLines(AUserFile.GetFullPath(name), lines);
        }
    }

    public static class Programs
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private static string FindRepo()
        {
            // Walks up from the build folder to the first folder that holds stubs. TrimEnd is
            // needed because the base directory ends with a slash, and GetDirectoryName of a path
            // ending in a slash returns that same folder.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Runs a program of the build under mono with the input given; returns all it printed.</summary>
        public static string Run(string exe, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            // The stubs folder goes first on the search path, joined with ':' as on Unix, so
            // programs the build starts by name are found there first.
            info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + info.EnvironmentVariables["PATH"];
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                // Closing input gives the program end of file. Output is read to the end before
                // waiting, because a child that fills the output pipe would block and never exit.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // Fails the test if the program is still running after 20 seconds.
                Assert.True(process.WaitForExit(20000));
                return output;
            }
        }
    }

    /// <summary>The device stand-in of stubs/, on a pty named in this test run's ComPort.txt.</summary>
    public sealed class Device : IDisposable
    {
        private Process fProcess;

        public Device(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}",
                Path.Combine(Programs.Repo, "stubs", "zfi_device.py"), AUserFile.GetFullPath("ComPort.txt"),
                string.Join(" ", args))) { UseShellExecute = false, RedirectStandardOutput = true };
            fProcess = Process.Start(info);
            // The script's first output line is the pty path; null means it ended without printing
            // one.
            PtyPath = fProcess.StandardOutput.ReadLine();
            Assert.NotNull(PtyPath);
        }

        public string PtyPath { get; private set; }

        public void Dispose()
        {
            // Kills the script only if it is still running, then waits so it has exited before the
            // next test starts.
            if (!fProcess.HasExited) fProcess.Kill();
            fProcess.WaitForExit();
        }
    }

    /// <summary>Runs WinForms work on one thread for the whole test run, as a program does: the
    /// controls share one timer, which ticks on the thread that made it.</summary>
    public static class Ui
    {
        private static readonly BlockingCollection<Action> sWork = new BlockingCollection<Action>();

        static Ui()
        {
            // The one consumer thread runs queued work in order for the life of the test process.
            // It is a background thread so it does not keep the process alive, and it is STA
            // because WinForms needs that.
            Thread thread = new Thread(() => { foreach (Action work in sWork.GetConsumingEnumerable()) work(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // Errors are caught on the Ui thread and rethrown on the caller's thread with
                // their original stack. Run must not be called from work already on the Ui thread,
                // because it would wait on its own queue.
                sWork.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (null != error) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump(int milliseconds)
        {
            // Processes queued window messages, timer ticks among them, every 20 ms until the time
            // is up. It must run on the Ui thread, whose messages it handles.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>Answers the modal dialogs that the code opens on the Ui thread: a file dialog gets the
    /// file name and OK, a message box is closed. Their captions are kept.</summary>
    public sealed class DialogAnswerer : IDisposable
    {
        public readonly List<string> Captions = new List<string>();
        /// <summary>
        /// A WinForms timer ticks on the thread that made it, and a modal dialog's own message loop
        /// keeps the ticks coming. So the answerer must be made on the Ui thread before the call
        /// that opens the dialog.
        /// </summary>
        private System.Windows.Forms.Timer fTimer = new System.Windows.Forms.Timer { Interval = 100 };

        public DialogAnswerer(string fileName)
        {
            fTimer.Tick += delegate
            {
                // ToList takes a snapshot because closing a form changes OpenForms. A dialog still
                // open on a later tick has its caption recorded again.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    Captions.Add(form.Text);
                    // A box of exactly type ComboBox in drop-down style marks a file dialog's name
                    // field. A form without one is treated as a message box and closed.
                    ComboBox name = form.Controls.OfType<ComboBox>().FirstOrDefault(
                        c => c.GetType() == typeof(ComboBox) && ComboBoxStyle.DropDown == c.DropDownStyle);
                    if (null == name)
                    {
                        form.Close();
                        continue;
                    }
                    // Setting the name and then pressing the accept button answers the file dialog
                    // with that file.
                    name.Text = fileName;
                    ((Button)form.AcceptButton).PerformClick();
                }
            };
            fTimer.Start();
        }

        public void Dispose()
        {
            fTimer.Dispose();
        }
    }
}
