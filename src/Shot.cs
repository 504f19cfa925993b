using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BradeZo
{
    /// <summary>
    /// One captured monitor image, stored as JPEG bytes with its width and height.
    /// </summary>
    public sealed class Shot
    {
        public int Monitor;
        public bool Primary;
        public int W, H;
        public byte[] Jpg;
    }
}
