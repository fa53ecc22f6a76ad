/*
 * Supplies updates from a remote service proxy, obtained through Activator.GetObject at the
 * configured URL, by backing the base class's manifest loading, chunked reads and verification
 * with service calls.
 */
using System;

using PriteTra.Update.Client;
using RaldaVia.Update.Common;

namespace RemoteUpdating
{
	public class RemoteUpdateSource : Updating.UpdateSource
	{	
		private IRemoteUpdateService remoteService;

		public RemoteUpdateSource () { }
		public RemoteUpdateSource(string sourceName, System.Version version) : base(sourceName, version) {
			remoteService = (IRemoteUpdateService ) Activator.GetObject (typeof (IRemoteUpdateService ),PriteTra.Update.Client.Configuration.GetServiceUrl ()); }

		protected override StatusModels.UpdateStatus LoadManifest ()
		{
			StatusModels.UpdateStatus status = new StatusModels.UpdateStatus ();
			remoteService.GetUpdateInfo(sourceName, version, out status.UpdateSize, out status.UpdateId);
			// The service reports no update as size zero, which becomes null so FetchUpdate
			// returns false.
			if (status.UpdateSize == 0) return null;
			return status;
		}

		/// <summary>
		/// Uses the UpdateId of the manifest that FetchUpdate or DownloadPackage stored, so one of
		/// them must run first.
		/// </summary>
		protected override byte[] ReadBytes (int startPosition, int length) { return remoteService.ReadUpdateData(manifest.UpdateId, startPosition, length); }
		public override bool Verify (StatusModels.UpdateStatus status) { return remoteService.VerifyUpdate(status.UpdateId); }
	}
}
