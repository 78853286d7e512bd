/*
 * Flags for what to uninstall; Partitions starts empty rather than null.
 */
using System.Collections.Generic;

namespace EasyWin {
    public class UninstallOptions {
        public bool App;
        public bool Boot;
        public List<WinPePart> Partitions = new List<WinPePart>();
    }
}
