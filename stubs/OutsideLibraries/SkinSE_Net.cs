// Stand-in for the skin engine that paints the client's windows, which cannot be had here.
// Init_NET leaves the form as it is.
using System.Windows.Forms;

namespace SkinSE
{
    public class SkinSE_Net
    {
        public void Init_NET(Form form, int skin)
        {
        }
    }
}
