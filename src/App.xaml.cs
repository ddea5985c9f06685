using System.IO;
using System.Windows;

namespace EclipseLauncher;

public partial class App : Application
{
    /// <summary>
    /// The reset happens before base.OnStartup so that code run during startup already sees the
    /// executable's folder as the working directory.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Reset the working directory to the executable's own folder, so a launch from
        // another directory (a UNC share, for example) does not affect relative paths.
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            // ProcessPath can be null, giving a null directory; the working directory is then left
            // unchanged, and any error is ignored so startup still proceeds.
            if (!string.IsNullOrEmpty(exeDir) && Directory.Exists(exeDir))
                Environment.CurrentDirectory = exeDir;
        }
        catch
        {
        }

        base.OnStartup(e);
    }
}
