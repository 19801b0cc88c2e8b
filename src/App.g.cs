namespace Virtue.Launcher;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Application Entry Point.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [System.STAThreadAttribute]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.8.0")]
    public static void Main()
    {
        App app = new App();
        app.Run();
    }
}
