/*
 * A ProgressBar subclass that adds no members or behavior.
 */
using System.Windows.Forms;

namespace SelveRex
{
    public class Progress : ProgressBar
    {
    }
}
