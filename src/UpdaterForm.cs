using System.Windows.Forms;

namespace CalmeNix
{
    public partial class UpdaterForm : Form
    {
    }
}
