using System.Drawing;
using System.Windows.Forms;

// A flat button in the program's colours; IsStop gives it the stop colour.
sealed class ThemeButton : Button
{
    private bool isStop;
    internal bool IsStop { get { return isStop; } set { isStop = value; Theme.Apply(this); } }
    internal ThemeButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; }
}

// The program's colours, applied to a window and all its controls.
static class Theme
{
    static readonly Color Window = Color.FromArgb(30, 32, 38), Field = Color.FromArgb(48, 51, 60), Text = Color.FromArgb(230, 232, 236),
        Accent = Color.FromArgb(0, 110, 200), Stop = Color.FromArgb(190, 45, 45);

    internal static void Apply(Control root)
    {
        ThemeButton button = root as ThemeButton;
        if (button != null) { button.BackColor = button.IsStop ? Stop : Accent; button.ForeColor = Color.White; }
        else { root.BackColor = root is TextBox || root is ComboBox ? Field : Window; root.ForeColor = Text; }
        foreach (Control child in root.Controls) Apply(child);
    }
}
