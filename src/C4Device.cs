/*
 * Per-port record: the name, a version starting at Updater.INVALID_VERSION, the update flag and
 * the Devices menu item made for the port.
 */
using System.Windows.Forms;

namespace C4Updater
{
    /* A device on a serial port */
    class C4Device
    {
        public string name;
        public ulong version = Updater.INVALID_VERSION;
        public bool beingUpdated;
        public ToolStripMenuItem menu;

        public C4Device(string name)
        {
            this.name = name;
        }
    }
}
