/*
 * Updater window; its label and progress bar come from InitializeComponent.
 */
using System.Windows.Forms;

namespace Updater
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
