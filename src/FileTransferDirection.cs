using System.Windows.Forms;
using System.ComponentModel.Design;

namespace ValraVio
{
    /// <summary>
    /// Direction of a file transfer: sending to or receiving from the device.
    /// </summary>
    internal enum FileTransferDirection
    {
        Send,
        Receive
    }
}
