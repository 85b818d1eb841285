/*
 * One download update: percent, byte counts and rate, or a reconnect attempt or the verifying
 * stage.
 */
namespace PerceptionInstaller
{
    internal sealed class DownloadProgress
    {
        internal int Percent;
        internal long Received;
        internal long Total;
        internal long BytesPerSecond;
        internal bool IsReconnecting;
        internal int Attempt;
        internal bool IsVerifying;
    }
}
