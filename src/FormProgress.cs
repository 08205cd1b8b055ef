/*
 * Dialog with a scrolling panel and progress bar that other code fills through public fields; its
 * Close button shuts it.
 */
using System;
using System.Windows.Forms;

namespace ZenlaNor
{
    public partial class FormProgress : Form
    {
        public FormProgress()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
