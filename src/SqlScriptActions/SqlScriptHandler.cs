using System.Data.SqlClient;
using System.IO;
using System.Xml;
using ResourceMessages;
using UpdateContracts;
using UpdateErrors;

namespace SqlScriptActions
{
	/// <summary>
	/// Update provider for sql server database.
	/// </summary>
	public sealed class SqlScriptHandler : IXmlUpdater
	{
		#region IXmlUpdater Members
		/// <summary>
		/// Apply the database update.
		/// </summary>
		/// <param name="afterFilesPath">file's dir after the update.</param>
		/// <param name="currentFilesPath">file's dir before the update.</param>
		/// <param name="node">file's element from the listing.</param>
		public void UpdateNode(string afterFilesPath, string currentFilesPath, XmlElement node)
		{
			// Update runs the script named in executeBeforeRemove. A missing or empty attribute
			// throws before any database work.
			string filename = node.GetAttribute("executeBeforeRemove");
			if (string.Empty == filename)
				throw new UpdateException(string.Format(LocalizedText.AttributeMissingText(), node.GetAttribute("name"), "executeBeforeRemove"));
			ExecuteScript(currentFilesPath, filename);
		}
		/// <summary>
		/// Apply the database update.
		/// </summary>
		/// <param name="afterFilesPath">file's dir after the update.</param>
		/// <param name="currentFilesPath">file's dir before the update.</param>
		/// <param name="node">file's element from the listing.</param>
		public void InsertNode(string afterFilesPath, string currentFilesPath, XmlElement node)
		{
			string filename = node.GetAttribute("executeAfterCopy");
			if (string.Empty == filename)
				throw new UpdateException(LocalizedText.AttributeMissingText(), node.GetAttribute("name"), LocalizedText.ExecuteAfterCopyText());
			// As in UpdateNode, the script is resolved against currentFilesPath.
			ExecuteScript(currentFilesPath, filename);
		}
		#endregion

		private void ExecuteScript(string path, string fileName)
		{
			// With an empty path, the file name is used as given, relative to the current
			// directory.
			if (path != string.Empty)
				fileName = Path.Combine(path, fileName);

			// The whole script is read before the connection opens. The reader is closed even if
			// reading fails.
			StreamReader reader = new StreamReader(fileName);
			string text = null;
			try
			{
				text = reader.ReadToEnd();
			}
			finally
			{
				reader.Close();
			}
			SqlConnection connection = new SqlConnection(PriteTra.Update.Client.Configuration.GetConnectionString());

			connection.Open();
			try 
			{
				// The script runs as a single command with the default 30-second timeout, so it
				// cannot contain client batch separators such as GO.
				SqlCommand command = new SqlCommand(text,connection);
				command.ExecuteNonQuery();
			}
			finally 
			{ 
				// The connection is closed even when the script throws.
				connection.Close();
			}	
		}
	}
}
