/*
 * Registers a set of media filter libraries after installation by calling each library's exported
 * DllRegisterServer through P/Invoke, then silently runs a bundled ffdshow.exe from the install
 * directory. The first three registrations are required: an exception from any of them fails the
 * install. The remaining registrations and the ffdshow launch are best-effort, and their failures
 * are swallowed or only shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

namespace Logic
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling discover and run this class as a custom installer.
    /// </summary>
    [RunInstaller(true)]
    public class Logic : Installer
    {
        /// <summary>
        /// Each extern binds the DllRegisterServer export of one filter file, loaded by file name
        /// through the normal DLL search path on first call.
        /// </summary>
        [DllImport("GSSF.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int GSSFDllRegisterServer();
        [DllImport("MP4Splitter.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int MP4SplitterDllRegisterServer();
        [DllImport("MatroskaSplitter.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int MatroskaSplitterDllRegisterServer();
        [DllImport("MatroskaMuxer.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int MatroskaMuxerDllRegisterServer();
        [DllImport("mmflvmux.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int FLVMuxerDllRegisterServer();
        [DllImport("FLVSplitter.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int FLVSplitterDllRegisterServer();
        [DllImport("wavdest.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int WAVMuxDllRegisterServer();
        [DllImport("lame.ax", EntryPoint = "DllRegisterServer", CharSet = CharSet.Unicode)]
        static extern int LameMP3EncMuxDllRegisterServer();

        /// <summary>
        /// Runs once the base installer has finished copying files, so the filter files referenced
        /// below are expected to be present by then.
        /// </summary>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            try
            {
                // These three share one try, so a throw in the first skips the others and converts
                // into an InstallException carrying the original message.
                FLVMuxerDllRegisterServer();
                MatroskaMuxerDllRegisterServer();
                GSSFDllRegisterServer();
            }
            catch (Exception ex)
            {
                throw new System.Configuration.Install.InstallException("TubeWiz could not register the required filters:" + Environment.NewLine +ex.Message);
            }

            // Each optional filter has its own try, so one missing or failing library does not
            // prevent the later ones from being registered.
            try
            {
                FLVSplitterDllRegisterServer();
            }
            catch
            {
            }
            try
            {
                MP4SplitterDllRegisterServer();
            }
            catch
            {
            }
            try
            {
                MatroskaSplitterDllRegisterServer();
            }
            catch
            {
            }
            try
            {
                LameMP3EncMuxDllRegisterServer();
            }
            catch
            {
            }
            try
            {
                WAVMuxDllRegisterServer();
            }
            catch
            {
            }

            try
            {
                // Needs the targetDir parameter from the installer context; if it is absent,
                // Path.Combine throws and control reaches the message box below.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Context.Parameters["targetDir"], "ffdshow.exe"), "/VERYSILENT /SUPPRESSMSGBOXES /NOCANCEL /NORESTART");
                // Blocks until the external installer exits, so this step finishes only after it
                // has completed.
                Process.Start(startInfo).WaitForExit();
            }
            catch
            {
                // Only informs the user; the install itself still succeeds.
                MessageBox.Show(null, "Unable to launch FFDShow Installer", "TubeWiz Installer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

    }
}
