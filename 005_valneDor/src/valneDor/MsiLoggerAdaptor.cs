/*
 * Forwards log messages from the helpers to the Windows Installer session log, so everything
 * written through IMsiLogger ends up in the MSI install log.
 */
using System;

using Microsoft.Deployment.WindowsInstaller;

namespace valneDor
{
    class MsiLoggerAdaptor : IMsiLogger
    {
        Microsoft.Deployment.WindowsInstaller.Session session;
        public MsiLoggerAdaptor(Microsoft.Deployment.WindowsInstaller.Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            this.session = session;
        }
        public void Log(string msg)
        {
            session.Log(msg);
        }
    }
}
