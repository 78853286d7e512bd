using System;
using System.Drawing;
using System.IO;

namespace EasyWin
{
    // Biểu tượng app.ico nằm cạnh chương trình (trong thư mục cài đặt).
    internal static class AppAssets
    {
        public static Icon LoadIcon()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            return File.Exists(path) ? new Icon(path) : null;
        }
    }
}
