/*
 * Builds every box from a new Form holding a read-only text box, an icon, an optional link and
 * Yes/No or OK buttons, and blocks in ShowDialog until the box closes. Boxes shown with
 * closeWithDevice wait in a shared static list while they are open, and other boxes never enter
 * it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace C4Updater
{
    /* The program's own modal message box: resizable, its text scrolls when long, with a link under
       the text where a url is given. The boxes shown about a device close with Show(null). */
    static class FlexibleMessageBox
    {
        /// <summary>
        /// Holds only boxes that are open now: each is added just before ShowDialog and removed in
        /// finally once ShowDialog returns, however the box was closed.
        /// </summary>
        static readonly List<Form> deviceBoxes = new List<Form>();

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, string url, bool closeWithDevice)
        {
            using (var form = new Form { Text = caption, Size = new Size(460, 220), MinimumSize = new Size(300, 160),
                                         StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                // Added first, so it sits at the front of the z-order. WinForms docks in reverse
                // z-order, so the bottom and left controls take their space first and this text
                // box fills the rest.
                form.Controls.Add(new TextBox { Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = form.BackColor, TabStop = false });
                if (url != null)
                {
                    var link = new LinkLabel { Text = url, Dock = DockStyle.Bottom };
                    link.LinkClicked += (s, e) => Process.Start(url);
                    form.Controls.Add(link);
                }
                // Error and Question map to their system icons, and any other value, Warning
                // included, shows the Information icon.
                var image = (icon == MessageBoxIcon.Error) ? SystemIcons.Error : (icon == MessageBoxIcon.Question) ? SystemIcons.Question : SystemIcons.Information;
                form.Controls.Add(new PictureBox { Image = image.ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = 56 });

                var buttonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
                // With right-to-left flow the first button added sits at the right, so No is
                // rightmost with Yes to its left. Any value other than YesNo gives one OK button.
                foreach (var result in (buttons == MessageBoxButtons.YesNo) ? new[] { DialogResult.No, DialogResult.Yes } : new[] { DialogResult.OK })
                    buttonPanel.Controls.Add(new Button { Text = result.ToString(), DialogResult = result });
                form.Controls.Add(buttonPanel);

                if (closeWithDevice)
                    deviceBoxes.Add(form);
                try
                {
                    return form.ShowDialog();
                }
                finally
                {
                    deviceBoxes.Remove(form);
                }
            }
        }

        /* Show(null) closes the open boxes that were shown about a device */
        public static DialogResult Show(string text)
        {
            if (text != null)
                return Show(text, "", MessageBoxButtons.OK, MessageBoxIcon.Information, null, false);
            // Closes boxes from a copy of the list, because each box leaves the list as its
            // ShowDialog returns.
            foreach (var form in deviceBoxes.ToArray())
                form.Close();
            return DialogResult.None;
        }
    }
}
