/*
 * Builds a new tray context menu with a separator followed by an exit item whose click ends the
 * application through Application.Exit.
 */
using System.Windows.Forms;

namespace SyroRex
{
    internal class ContextMenus
    {
        bool isAboutLoaded = false;

        public ContextMenuStrip Create()
        {
            var menu = new ContextMenuStrip();
            ToolStripMenuItem miExit;
            ToolStripSeparator miSeparator1 = new ToolStripSeparator();
            menu.Items.Add(miSeparator1);

            miExit = new ToolStripMenuItem();
            miExit.Text = "Zakończ";
            miExit.Click += new System.EventHandler(Exit_Click);

            // The icon comes from the project's embedded resources, so renaming that resource
            // breaks this line at compile time.
            miExit.Image = global::SyroRex.Properties.Resources.Exit;
            menu.Items.Add(miExit);

            return menu;
        }

        private void Exit_Click(object sender, System.EventArgs e)
        {
            Application.Exit();
        }
    }
}
