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

        /// <summary>
        /// The hidden run shows neither window: the frame only gets its window, and the update
        /// form is loaded without being shown (under Mono a form cannot hide itself in Load, and
        /// the window it recreates there runs Load a second time).
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (value && FirmWareUpdateForm.mode == Modes.TotalSilent && !IsHandleCreated)
            {
                CreateHandle();
                updateForm.LoadHidden();
                return;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            updateForm.StartPosition = FormStartPosition.Manual;
            updateForm.Location = new Point(Location.X + 2, Location.Y + 2);
            updateForm.Owner = this;
            updateForm.Show();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            updateForm.closeEvent();
            base.OnFormClosing(e);
        }
    }
}
