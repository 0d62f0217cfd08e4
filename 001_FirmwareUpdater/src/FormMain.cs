using System;
using System.Drawing;
using System.Windows.Forms;

namespace Firmware_Updater
{
    /// <summary>
    /// The main window: a frame 2 px wider on each side than the update form, which it owns and
    /// shows over itself. Closing it ends the run.
    /// </summary>
    public class FormMain : Form
    {
        private readonly FirmWareUpdateForm updateForm;

        public FormMain()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(160, 160, 160);
            Size = new Size(724, 504);
            Text = "Firmware Updater";
            updateForm = new FirmWareUpdateForm(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            updateForm.StartPosition = FormStartPosition.Manual;
            updateForm.Location = new Point(Location.X + 2, Location.Y + 2);
            updateForm.Owner = this;
            // The hidden run never shows the update form: under Mono a form cannot hide itself in
            // Load, and the window it recreates there runs Load a second time.
            if (FirmWareUpdateForm.mode == Modes.TotalSilent)
                updateForm.LoadHidden();
            else
                updateForm.Show();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            updateForm.closeEvent();
            base.OnFormClosing(e);
        }
    }
}
