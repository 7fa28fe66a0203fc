using System.Drawing;

namespace CodeRoam
{
    // SKELETON: owned by the UI kit helper.
    internal static class Icons
    {
        public static Image LogoWhite() { return new Bitmap(64, 64); }
        public static Image Logo256() { return new Bitmap(256, 256); }
    }
}
