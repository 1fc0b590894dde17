/*
 * Empty window whose only setup is the designer-generated InitializeComponent call.
 */
using System.Windows.Forms;

namespace DockManager___Task_Scheduler
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
