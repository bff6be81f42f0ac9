// A stand-in for the framework's Microsoft.VisualBasic assembly, which Debian's Mono lacks: it holds only
// the members that ShrinkDBCL calls, Interaction.MsgBox and its two enums, shown as a Windows Forms MessageBox.
using System;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
public enum MsgBoxStyle
{
    OkOnly = 0,
    OkCancel = 1
}

public enum MsgBoxResult
{
    Ok = 1,
    Cancel = 2
}

public sealed class Interaction
{
    private Interaction() {
    }

    // MsgBoxStyle's buttons and MsgBoxResult's answers have the values of MessageBoxButtons and DialogResult.
    public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons = MsgBoxStyle.OkOnly, object Title = null) {
        // A null Title leaves the caption empty; the framework's MsgBox shows the application
        // name.
        return (MsgBoxResult)MessageBox.Show(Convert.ToString(Prompt), Convert.ToString(Title), (MessageBoxButtons)Buttons);
    }
}
}
