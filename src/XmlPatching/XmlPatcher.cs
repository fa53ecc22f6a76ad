/*
 * Applies one patch element to an XML file under the update folder and undoes it from a backup in
 * the cache: UpdateNode copies the file to the backup folder, then edits it by the action the
 * element names, and InsertNode copies that backup back over the file.
 */
using System;
using PriteTra.Update.Client;
using System.IO;
using System.Xml;
using RaldaVia.Update.Common;

namespace XmlPatching
{
	public class XmlPatcher : UpdateContracts.IXmlUpdater
	{
		public void UpdateNode(string updateFolder, string cacheFolder, XmlElement element)
		{
			string fileName = element.GetAttribute(Protect_System.StringTable.Get (42));
			
			string currentFilePath = Path.Combine (updateFolder, fileName);
			// A target file that does not exist is left untouched and no backup is made.
			if (File.Exists(currentFilePath))
			{
				string bakDirPath = Path.Combine (cacheFolder, Protect_System.StringTable.Get (22));
				if (!Directory.Exists (bakDirPath))
					Directory.CreateDirectory (bakDirPath);
				
				string bakFilePath = Path.Combine (bakDirPath, fileName);
				Directory.CreateDirectory (Path.GetDirectoryName (bakFilePath));
				// Backs up only once, so repeated patches to the same file keep the copy from
				// before the first one, which InsertNode restores.
				if (!File.Exists (bakFilePath))
					File.Copy(currentFilePath, Path.Combine(bakDirPath, fileName));
				
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				
				doc.Load(currentFilePath);
				
				string selectXPath = element.GetAttribute(Protect_System.StringTable.Get (43));
				// Enum.Parse is case-sensitive and throws ArgumentException for an action name
				// that is not an XmlUpdateAction member.
				switch ((XmlUpdateAction)Enum.Parse(typeof(XmlUpdateAction), element.GetAttribute(Protect_System.StringTable.Get (44))))
				{
				case XmlUpdateAction.UpdateAttribute:
					XmlNodeList updateNodeList = doc.SelectNodes (selectXPath);
					// The foreach casts each match to XmlAttribute, so this action's query must
					// select attributes.
					foreach (XmlAttribute attr in updateNodeList)
					{
						attr.Value = element.GetAttribute (Protect_System.StringTable.Get (6));
					}
					break;
				case XmlUpdateAction.InsertElement:
					XmlNodeList insertParentList = doc.SelectNodes (selectXPath);
					for (int i = 0; i < insertParentList.Count; i++)
					{
						XmlNodeList insertElementList = element.ChildNodes;
						// Every child of the patch element is deep-imported into the target
						// document and appended to each matched parent.
						foreach (XmlNode child in insertElementList)
						{
							insertParentList [i].AppendChild (doc.ImportNode (child, true));
						}
					}
					break;
				case XmlUpdateAction.DeleteNode:
					XmlNodeList deleteParentList = doc.SelectNodes(selectXPath);
					for (int i = 0; i < deleteParentList.Count; i++)
					{
						XmlNode deleteNode = deleteParentList[i];
						deleteNode.ParentNode.RemoveChild(deleteNode);
					}
					break;
				}
				doc.Save(currentFilePath);
			}
		}

		public void InsertNode (string updateFolder, string cacheFolder, XmlElement element)
		{
			string fileName = element.GetAttribute(Protect_System.StringTable.Get (42));
			
			string currentFilePath = Path.Combine (updateFolder, fileName);
			string bakFilePath = Path.Combine (Path.Combine (cacheFolder, Protect_System.StringTable.Get (22)), fileName);
			
			// Without a backup the file is left as it is.
			if (File.Exists(bakFilePath)) File.Copy (bakFilePath, currentFilePath, true);
		}
	}
}
