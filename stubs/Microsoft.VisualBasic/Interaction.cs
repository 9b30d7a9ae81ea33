// Stand-in for Microsoft.VisualBasic.Interaction.InputBox (Microsoft.VisualBasic.dll), which Debian's Mono
// ships as a reference assembly only. Just the one member that WorkOrderForm calls: a modal prompt that
// returns the typed text, or "" when it is cancelled.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.VisualBasic;

public static class Interaction
{
    public static string InputBox(string Prompt, string Title = "", string DefaultResponse = "", int XPos = -1, int YPos = -1)
    {
        using var form = new Form { Text = Title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(420, 130), StartPosition = FormStartPosition.CenterParent };
        var label = new Label { Text = Prompt, Location = new Point(12, 12), Size = new Size(396, 36) };
        var input = new TextBox { Text = DefaultResponse, Location = new Point(12, 52), Width = 396 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 90), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 90), Width = 75 };
        form.Controls.AddRange(new Control[] { label, input, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        if (XPos >= 0 && YPos >= 0) { form.StartPosition = FormStartPosition.Manual; form.Location = new Point(XPos, YPos); }
        return form.ShowDialog() == DialogResult.OK ? input.Text : "";
    }
}
