using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Compression;

namespace EasyWin {
    public class UninstallOptions {
        public bool App;
        public bool Boot;
        public List<WinPePart> Partitions = new List<WinPePart>();
    }
}
