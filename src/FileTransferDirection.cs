/*
 * Two-valued enum telling a file transfer's sending side from its receiving side.
 */
namespace ValraVio
{
    internal enum FileTransferDirection
    {
        Send,
        Receive
    }
}
