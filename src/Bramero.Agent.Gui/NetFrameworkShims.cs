#if NETFRAMEWORK
namespace Bramero.Agent.Gui;

/// <summary>What .NET Framework lacks of the newer members that the viewer uses.</summary>
internal static class NetFrameworkShims
{
    extension(Environment)
    {
        /// <summary>The path of the program that started this process.</summary>
        public static string? ProcessPath => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(TextBox box)
    {
        /// <summary>A grey hint shown while the box is empty.</summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var cue = new Label
                {
                    Text = value, Dock = DockStyle.Fill, Font = box.Font, BackColor = box.BackColor,
                    ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam, Visible = box.TextLength == 0,
                };
                cue.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => cue.Visible = box.TextLength == 0;
                box.Controls.Add(cue);
            }
        }
    }
}
#endif
