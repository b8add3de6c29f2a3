using System.Diagnostics;

namespace Daldarix.Common.Base.Process
{
    /// <summary>
    /// Starts a process elevated, so that the user is asked for admin rights where needed.
    /// </summary>
    public class PromptForAdminProcessLauncher
    {
        public void RunProcess(string fileName, string arguments, bool waitForExit)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                Verb = "runas",
                UseShellExecute = true
            };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
            {
                if (waitForExit)
                {
                    process.WaitForExit();
                }
            }
        }
    }
}
