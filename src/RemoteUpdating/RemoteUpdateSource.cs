using System;

using PriteTra.Update.Client;
using RaldaVia.Update.Common;

namespace RemoteUpdating
{
	public class RemoteUpdateSource : Updating.UpdateSource
	{	
		private f3714e360119f4baa9ffdb82e7ff1d339.IRemoteUpdateService remoteService;

		public RemoteUpdateSource () { }
		public RemoteUpdateSource(string sourceName, System.Version version) : base(sourceName, version) {
			remoteService = (f3714e360119f4baa9ffdb82e7ff1d339.IRemoteUpdateService ) Activator.GetObject (typeof (f3714e360119f4baa9ffdb82e7ff1d339.IRemoteUpdateService ),PriteTra.Update.Client.Configuration.GetServiceUrl ()); }

		protected override StatusModels.UpdateStatus LoadManifest ()
		{
			StatusModels.UpdateStatus t = new StatusModels.UpdateStatus ();
			remoteService.GetUpdateInfo(sourceName, version, out t.UpdateSize, out t.UpdateId);
			if (t.UpdateSize == 0) return null;
			return t;
		}

		protected override byte[] ReadBytes (int startPosition, int length) { return remoteService.ReadUpdateData(manifest.UpdateId, startPosition, length); }
		public override bool Verify (StatusModels.UpdateStatus status) { return remoteService.VerifyUpdate(status.UpdateId); }
	}
}
