/*
 * Single-method logging contract through which the Jetty stop and filesystem helpers write their
 * trace lines.
 */
namespace valneDor
{
    internal interface IMsiLogger
    {
        void Log(string msg);
    }
}
