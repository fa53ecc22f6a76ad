using System;

namespace RaldaVia.Update.Common
{
    /// <summary>
    /// The update service, reached by .NET Remoting.
    /// </summary>
    public interface IRemoteUpdateService
    {
        /// <summary>
        /// Gives the newest package above the version, or a size of 0 when there is none.
        /// </summary>
        void GetUpdateInfo(string productName, Version version, out int updateSize, out string updateId);

        /// <summary>
        /// Gives at most length bytes of the package from start.
        /// </summary>
        byte[] ReadUpdateData(string updateId, int start, int length);

        /// <summary>
        /// Says whether the package is still served.
        /// </summary>
        bool VerifyUpdate(string updateId);
    }
}
