using System.Diagnostics;

namespace NORROREX.Library
{
    /// <summary>
    /// Launch a local or Web process. 
    /// </summary>
    public class ProcessLaunch
    {
        /// <summary>
        /// Launch a URL
        /// </summary>
        /// <param name="url"></param>
        public static void Web(string url)
        {
            // When the shell passes the URL to a program that is already running, no Process is
            // returned and p is null.
            Process p = ProcessLaunch.Start(url);

            // Close releases only this handle. The launched program keeps running.
            if (p != null)
                p.Close();
        }

        /// <summary>
        /// Start a process from a local path. 
        /// </summary>
        /// <param name="path"></param>
        public static System.Diagnostics.Process Start(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo(path);
            // Shell execution lets the path be a document or URL, opened by its associated
            // program.
            psi.UseShellExecute = true;

            return Process.Start(psi);
        }

        /// <summary>
        /// Start a process from a local path. 
        /// </summary>
        /// <param name="path"></param>
        public static System.Diagnostics.Process Start(string path, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(path, args);
            psi.UseShellExecute = true;

            return Process.Start(psi);
        }

        /// <summary>
        /// Launch with a specified ProcessStartInfo.
        /// </summary>
        /// <param name="psi"></param>
        /// <returns></returns>
        public static Process Start(ProcessStartInfo psi)
        {
            // This changes the caller's ProcessStartInfo object.
            psi.UseShellExecute = true;
            return Process.Start(psi);
        }

    }
}
