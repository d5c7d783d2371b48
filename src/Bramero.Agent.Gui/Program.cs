/*
 * Starts the viewer: it needs BRAMERO_URL, picks the data folder, opens a tab for each valid code
 * on the command line and runs the form. If the URL is missing, it shows an error box and exits.
 */
namespace Bramero.Agent.Gui;

internal static class Program
{
    /// <summary>RenleRen, the technician's viewer: one tab per 9-digit code given on the command line.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Localizer.Init();
        Application.EnableVisualStyles();
        var url = Environment.GetEnvironmentVariable("BRAMERO_URL");
        if (string.IsNullOrEmpty(url))
        {
            MessageBox.Show("Falta BRAMERO_URL, la dirección https del servidor.", "RenleRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // An unset or empty BRAMERO_DATA falls back to LocalApplicationData\RenleRen.
        var dataDir = Environment.GetEnvironmentVariable("BRAMERO_DATA") is { Length: > 0 } data
            ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenleRen");
        var viewer = new ViewerForm(url, dataDir);
        // Only arguments of exactly nine digit characters are opened, and the rest are ignored.
        // For example, "123456789" opens a tab and "1234-5678" does not.
        foreach (var code in args.Where(a => a.Length == 9 && a.All(char.IsDigit)))
            viewer.OpenCode(code);
        Application.Run(viewer);
    }
}
