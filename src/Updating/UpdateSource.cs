/*
 * Drives the client side of an update: FetchUpdate gets a manifest from the subclass, saves it to
 * the cache, downloads the package in chunks through ReadBytes and unpacks it, while
 * DownloadPackage resumes an interrupted download from a manifest that LoadSavedManifest reads
 * back. LoadDocument then loads the patch document from the cache, and ApplyPatches hands each
 * matching element to the updater configured for its type, restoring backups in reverse order on
 * failure.
 */
using System;
using System.Configuration;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using PriteTra.Update.Client;
using RaldaVia.Update.Common;

namespace Updating
{	
	public abstract class UpdateSource
	{	
		protected abstract StatusModels.UpdateStatus LoadManifest ();
		protected abstract byte[] ReadBytes (int startPosition, int length);
		public abstract bool Verify (StatusModels.UpdateStatus status);
	
		protected string sourceName; protected Version version; protected StatusModels.UpdateStatus manifest;
		/// <summary>
		/// Null until LoadDocument finds the patch file; ApplyPatches and RevertPatches need it
		/// loaded, while HasPatch returns false without it.
		/// </summary>
		private XmlDocument patchDocument;
		
		public UpdateSource() { patchDocument = null; }
		public UpdateSource(string sourceName, Version version)
		{
			patchDocument = null;
			this.sourceName = sourceName;
			this.version = version;
		}

		public void ApplyPatches (string patchName)
		{
			XmlNodeList nodes = patchDocument.SelectNodes (Protect_System.StringTable.Get (34) + patchName + Protect_System.StringTable.Get (35)); int applied = 0; 
			try 
			{ 
				for (int i = 0; i < nodes.Count; i++)
				{
					XmlElement element = (XmlElement)nodes [i];
					string compType = element.GetAttribute (Protect_System.StringTable.Get (36));
					
					UpdateContracts.IXmlUpdater component = PriteTra.Update.Client.Configuration.GetAction (compType);
					if (component == null) {
						// An element naming an unknown updater type aborts the run, which triggers
						// the rollback of the elements already applied.
						throw new UpdateErrors.UpdateException (ResourceMessages.LocalizedText.PatchNotFoundText (), compType, element.GetAttribute (Protect_System.StringTable.Get (16)));
					}
					
					component.UpdateNode (PriteTra.Update.Client.Configuration.GetUpdateFolder (), PriteTra.Update.Client.Configuration.GetCacheFolder (), element);
					// Counts only elements whose UpdateNode returned, so the rollback below
					// restores exactly those.
					applied++;
				}
			} 
			catch 
			{ 
				// Rolls back in reverse order of application by restoring each file's backup;
				// elements whose updater is no longer found are skipped.
				for (int i = applied - 1; i >= 0; i--)
				{
					XmlElement element = (XmlElement)nodes [i];
					UpdateContracts.IXmlUpdater component = PriteTra.Update.Client.Configuration.GetAction (element.GetAttribute (Protect_System.StringTable.Get (36)));
					if (component != null)
						component.InsertNode (PriteTra.Update.Client.Configuration.GetUpdateFolder (), PriteTra.Update.Client.Configuration.GetCacheFolder (), element);
				}
				// Rethrows the original exception after the rollback so callers still see why the
				// update failed.
				throw;
			}
		}

		public void DeleteTempFiles ()
		{
			string updateDataPath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (37));
			if (File.Exists (updateDataPath)) File.Delete (updateDataPath);
			
			string updateFilePath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (38));
			if (File.Exists (updateFilePath)) File.Delete (updateFilePath);
		}

		public StatusModels.UpdateStatus LoadSavedManifest ()
		{
			string updateDataPath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (37));
			string updateFilePath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (38));
			
			// Both the package data and the saved manifest must be present; otherwise null tells
			// the caller there is nothing to resume.
			if (File.Exists (updateDataPath) && File.Exists (updateFilePath))
			{
				using (FileStream fs = new FileStream (updateFilePath, FileMode.Open ))
				{
					XmlSerializer ser = new XmlSerializer (typeof (StatusModels.UpdateStatus ));
					return (StatusModels.UpdateStatus )ser.Deserialize (fs);
				}
			}
			return null;
		}

		public void DownloadPackage (StatusModels.UpdateStatus status, string targetFolder, Callbacks.IndexHandler sizeHandler, Callbacks.IndexHandler progressHandler)
		{
			manifest = status;
			sizeHandler (status.UpdateSize);
			string updataDataPath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (),  Protect_System.StringTable.Get (37));
			string updateFilePath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (38));
			// Append keeps bytes from an earlier attempt and its length becomes the resume point:
			// with 3000 bytes saved, a size of 10000 and 4096-byte chunks, reads start at 3000 and
			// 7096, reaching 10000 if the last read returns the remaining 2904 bytes.
			using (FileStream fs = new FileStream (updataDataPath, FileMode.Append))
			{
				int startPos = (int)fs.Length;
				progressHandler (startPos);
				while (startPos < status.UpdateSize)
				{
					byte[] buffer = ReadBytes(startPos, PriteTra.Update.Client.Configuration.GetBufferSize ());
					fs.Write(buffer, 0, buffer.Length);
					fs.Flush();
					
					startPos += buffer.Length;
					progressHandler (startPos);
				}
			}
			// Reopened from the start so the zip reader sees the whole file rather than the append
			// position.
			using (FileStream fs = new FileStream (updataDataPath, FileMode.Open))
			{
				ExtractZip (fs, targetFolder);
			}
			
			// delete update infomation 
			File.Delete (updateFilePath);
			File.Delete (updataDataPath);
		}

		public bool FetchUpdate (Callbacks.IndexHandler sizeHandler, Callbacks.IndexHandler progressHandler)
		{
			manifest = LoadManifest ();
			if (manifest == null) return false;
			sizeHandler (manifest.UpdateSize);
			
			string updateFilePath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (38));
			// The manifest is saved before any data arrives, so an interrupted run leaves both
			// files for LoadSavedManifest and DownloadPackage to resume from.
			using (FileStream fs = new FileStream (updateFilePath, FileMode.Create)) new XmlSerializer (typeof (StatusModels.UpdateStatus )).Serialize (fs, manifest);
			
			string updateDataPath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (37));
			
			int startPos = 0;
			
			progressHandler(startPos);
			
			FileStream writeFS = new FileStream (updateDataPath, FileMode.Create);
			try
			{
				while (startPos < manifest.UpdateSize)
				{
					byte[] buffer = ReadBytes (startPos, PriteTra.Update.Client.Configuration.GetBufferSize ());
					writeFS.Write (buffer, 0, buffer.Length);
					writeFS.Flush();
					
					startPos += buffer.Length;
					
					progressHandler(startPos);
				}
			}
			finally
			{
				// Closing in finally keeps partial data on disk when a read fails, which is what a
				// later resume appends to.
				writeFS.Flush();
				writeFS.Close();
			}
			
			writeFS = new FileStream (updateDataPath, FileMode.Open);
			try
			{
				// Unpacks into the cache folder, the same folder LoadDocument reads the patch
				// document from.
				ExtractZip(writeFS, PriteTra.Update.Client.Configuration.GetCacheFolder ());
			}
			finally
			{
				writeFS.Close();
			}
	
			// Both files are deleted only after a successful extraction; an exception above leaves
			// them for a resume.
			File.Delete (updateFilePath);
			File.Delete (updateDataPath);
			return true;
		}

		public bool HasPatch (string patchName)
		{
			if (patchDocument == null) return false;
			XmlNodeList nodes = patchDocument.SelectNodes(Protect_System.StringTable.Get (39) + patchName + Protect_System.StringTable.Get (40));
			return nodes.Count > 0 ;
		}

		public bool LoadDocument ()
		{
			string configPath = Path.Combine (PriteTra.Update.Client.Configuration.GetCacheFolder (), Protect_System.StringTable.Get (41));
			if (File.Exists (configPath))
			{
				patchDocument = new XmlDocument();
				// Without a resolver the loader does not fetch external DTDs or entities
				// referenced by the file.
				patchDocument.XmlResolver = null;
				patchDocument.Load (configPath);
				return true;
			}
			return false;
		}

		public void ClearCache ()
		{
			// The recursive delete also removes the saved manifest, package data, patch document
			// and the file backups kept in the cache.
			Directory.Delete(PriteTra.Update.Client.Configuration.GetCacheFolder (), true);
		}

		public void RevertPatches(string patchName)
		{
			XmlNodeList nodeList = patchDocument.SelectNodes(Protect_System.StringTable.Get (34) + patchName + Protect_System.StringTable.Get (35));
			// Restores in reverse document order, mirroring the rollback in ApplyPatches; unknown
			// updater types are skipped instead of throwing.
			for (int i = nodeList.Count; i-- > 0; )
			{
				XmlElement element = (XmlElement)nodeList [i];
				UpdateContracts.IXmlUpdater component = PriteTra.Update.Client.Configuration.GetAction (element.GetAttribute (Protect_System.StringTable.Get (36)));
				if (component != null)
					component.InsertNode (PriteTra.Update.Client.Configuration.GetUpdateFolder (), PriteTra.Update.Client.Configuration.GetCacheFolder (), element);
			}
		}

		protected void ExtractZip(Stream zipStream, string targetFolder)
		{
			if (!Directory.Exists (targetFolder)) Directory.CreateDirectory (targetFolder);
			string baseFolder = Path.GetFullPath (targetFolder);
			// The trailing separator keeps the prefix check in ResolveEntryPath from accepting a
			// sibling such as C:\cacheX when the base is C:\cache.
			if (!baseFolder.EndsWith (Path.DirectorySeparatorChar.ToString ()))
				baseFolder += Path.DirectorySeparatorChar;
			byte[] buffer = new byte[65536];
			using (ZipInputStream izipis = new ZipInputStream (zipStream))
			{
				ZipEntry ze = izipis.GetNextEntry();
				while (ze != null)
				{
					string entryPath = ResolveEntryPath (baseFolder, ze.Name);
					string ziped_dir = Path.GetDirectoryName (entryPath);
					Directory.CreateDirectory (ziped_dir);
					if (!ze.IsDirectory)
					{
						using (FileStream fileout = new FileStream (entryPath, FileMode.Create))
						{
							while (true)
							{
								// Read returns 0 at the end of the current entry, not of the
								// archive; GetNextEntry then moves on.
								int read = izipis.Read (buffer, 0, buffer.Length);
								if (read == 0)
								{
									break;
								}
								fileout.Write (buffer, 0, read);
							}
						}
					}
					ze = izipis.GetNextEntry();
				}
			}
		}

		private static string ResolveEntryPath (string baseFolder, string entryName)
		{
			// GetFullPath collapses '..' segments, so an entry named ..\x under base C:\cache\
			// resolves to C:\x and fails the case-insensitive prefix test with an
			// InvalidDataException carrying the entry name.
			string fullPath = Path.GetFullPath (Path.Combine (baseFolder, entryName));
			if (!fullPath.StartsWith (baseFolder, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException (entryName);
			return fullPath;
		}
	}
}
