// Stand-in for ZALDAVO.PasswordRecovery.exe, the password-recovery program the boot launcher starts.
// That program is not in this code; this one only shows that it was started, and exits when closed.
using System.Windows.Forms;

static class PasswordRecovery
{
    [System.STAThread] static void Main()
    {
        MessageBox.Show("Password recovery is not part of this build (stand-in program).", "MB Password Recovery");
    }
}
