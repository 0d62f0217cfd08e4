using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm
    {
        private static readonly Color TitleColor = Color.FromArgb(0, 133, 195);
        private static readonly Color LineColor = Color.FromArgb(228, 228, 228);
        private static readonly Color TextColor = Color.FromArgb(40, 40, 40);

        private static Label NewLabel(int x, int y, float size, bool autoSize = true)
        {
            return new Label { Location = new Point(x, y), AutoSize = autoSize, ForeColor = TextColor, Font = new Font("Trebuchet MS", size) };
        }

        private static Panel NewLine(int x, int y, int width)
        {
            return new Panel { Location = new Point(x, y), Size = new Size(width, 1), BackColor = LineColor };
        }

        private Button NewTitleButton(int x, string glyph, string image, System.EventHandler click)
        {
            Button b = new Button { Location = new Point(x, 9), Size = new Size(26, 22), FlatStyle = FlatStyle.Flat, BackColor = TitleColor,
                ForeColor = Color.White, Text = glyph, Image = (Image)resource.GetObject(image), TabStop = false };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            return b;
        }

        private static TableLayoutPanel NewTable(int x, int y, int height)
        {
            TableLayoutPanel t = new TableLayoutPanel { Location = new Point(x, y), Size = new Size(640, height), ColumnCount = 2, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            t.ControlAdded += (s, e) =>
            {
                RichTextBox box = e.Control as RichTextBox;
                if (box == null)
                    return;
                // a message spans the text column, so it wraps at the column's width
                box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Mono: before the box is laid out GetPositionFromCharIndex gives its start, which
                // put a link over the message's first word; it is placed over its own text now
                foreach (Control link in box.Controls)
                    link.Location = box.GetPositionFromCharIndex(box.Text.IndexOf(link.Text));
            };
            return t;
        }

        /// <summary>
        /// libgdiplus draws the fonts of a PrivateFontCollection as empty boxes, so under Mono the
        /// title takes the installed family of the same name once Load has set the private one.
        /// </summary>
        private void UseInstalledTitleFont(object sender, System.EventArgs e)
        {
            label_title.FontChanged -= UseInstalledTitleFont;
            label_title.Font = new Font(label_title.Font.Name, label_title.Font.Size, label_title.Font.Style);
        }

        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();

            // title bar
            pictureBox_title = new PictureBox { Location = new Point(0, 0), Size = new Size(720, 40), BackColor = TitleColor };
            pictureBox_logo = new PictureBox { Location = new Point(10, 8), Size = new Size(24, 24), BackColor = TitleColor };
            label_title = NewLabel(42, 9, 13F, false);
            label_title.Size = new Size(250, 24);
            label_title.ForeColor = Color.White;
            label_title.BackColor = TitleColor;
            pictureBox_titlePic = new PictureBox { Location = new Point(300, 0), Size = new Size(310, 40), BackColor = TitleColor };
            btn_help = NewTitleButton(620, "?", "icon_01_a", btn_help_Click);
            btn_little = NewTitleButton(652, "\u2013", "icon_02_a", btn_little_Click);
            btn_close = NewTitleButton(684, "X", "icon_05_a", btn_close_Click);
            pictureBox_title.MouseDown += pictureBox_title_MouseDown;
            pictureBox_logo.MouseDown += pictureBox_logo_MouseDown;
            label_title.MouseDown += label_title_MouseDown;
            pictureBox_titlePic.MouseDown += pictureBox_titlePic_MouseDown;
            if (System.Type.GetType("Mono.Runtime") != null)
                label_title.FontChanged += UseInstalledTitleFont;

            // splash shown while the first check runs; info_table shows an extraction error on it
            panel_init = new Panel { Location = new Point(0, 41), Size = new Size(720, 459), BackColor = Color.White };
            loadPictureBox = new PictureBox { Location = new Point(335, 140), Size = new Size(50, 50), SizeMode = PictureBoxSizeMode.Zoom,
                Image = Properties.Resources.C3_spin_50_bluonwht_transp };
            label_init = NewLabel(335, 205, 12F);
            pictureBox_init = new PictureBox { Location = new Point(385, 209), Size = new Size(16, 16) };
            info_table = NewTable(40, 260, 60);
            panel_init.Controls.AddRange(new Control[] { loadPictureBox, label_init, pictureBox_init, info_table });

            // file path row with the browse "button"
            panel1 = new Panel { Location = new Point(0, 60), Size = new Size(720, 30) };
            label_filePath = NewLabel(40, 4, 12F);
            label_filePathContent = NewLabel(200, 4, 12F, false);
            label_filePathContent.Size = new Size(420, 24);
            label_panel = new Panel { BackColor = Color.White };
            label_browse = NewLabel(2, 2, 10F, false);
            label_browse.Font = new Font("Trebuchet MS", 10F, FontStyle.Bold);
            label_browse.Size = new Size(36, 22);
            label_browse.TextAlign = ContentAlignment.MiddleCenter;
            label_browse.Click += label_browse_Click;
            label_panel.Controls.Add(label_browse);
            panel1.Controls.AddRange(new Control[] { label_panel, label_filePathContent, label_filePath });

            label_ModelNo = NewLabel(40, 100, 12F);
            label_CurrentFirmware = NewLabel(40, 130, 12F);
            label_NewFirmware = NewLabel(40, 160, 12F);
            label_FileChecksum = NewLabel(40, 190, 12F);
            label_ModelNoContent = NewLabel(200, 100, 12F);
            label_CurrentFirmwareContent = NewLabel(200, 130, 12F);
            label_NewFirmwareContent = NewLabel(200, 160, 12F);
            label_FileChecksumContent = NewLabel(200, 190, 12F);

            // progress, messages and the update "button"
            lbl_detail = NewLabel(40, 235, 10F);
            lbl_pro = NewLabel(600, 235, 10F);
            pictureBox_process = new PictureBox { Location = new Point(200, 245), Size = new Size(16, 16), SizeMode = PictureBoxSizeMode.Zoom,
                Image = Properties.Resources.C3_spin_50_bluonwht_transp1 };
            MyProgressBar = new MyProgressBar { Location = new Point(40, 265), Size = new Size(640, 8), Enabled = false };
            updateInfo_table = NewTable(40, 290, 136);
            panel_update = new Panel { BackColor = Color.White };
            label_update = new Label { Location = new Point(2, 2), Size = new Size(120, 30), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Trebuchet MS", 11F) };
            panel_update.Controls.Add(label_update);
            panel2 = NewLine(0, 40, 720);
            panel4 = NewLine(40, 224, 640);
            panel5 = NewLine(40, 282, 640);
            panel6 = NewLine(40, 430, 640);

            // non-visual parts
            notifyIcon_view = new NotifyIcon(components) { Icon = SystemIcons.Application };
            contextMenuStrip_menu = new ContextMenuStrip(components);
            notifyIcon_view.ContextMenuStrip = contextMenuStrip_menu;
            notifyIcon_view.MouseClick += notifyIcon_view_MouseClick;
            timer_init = new Timer(components) { Interval = 1000 };
            timer_init.Tick += timer_init_Tick;
            openFileDialog_fileSelect = new OpenFileDialog { FileName = "" };
            backgroundWorker_init = new BackgroundWorker();
            update_backgroundWorker = new BackgroundWorker();

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            ClientSize = new Size(720, 500);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Firmware Updater";
            // the first control added is drawn on top
            Controls.AddRange(new Control[] { btn_help, btn_little, btn_close, pictureBox_logo, label_title, pictureBox_titlePic,
                pictureBox_title, panel_init, panel1, label_ModelNo, label_CurrentFirmware, label_NewFirmware, label_FileChecksum,
                label_ModelNoContent, label_CurrentFirmwareContent, label_NewFirmwareContent, label_FileChecksumContent,
                pictureBox_process, lbl_detail, lbl_pro, MyProgressBar, updateInfo_table, panel_update, panel2, panel4, panel5, panel6 });
            Load += FirmWareUpdateForm_Load;
            ResumeLayout(false);
        }
    }
}
