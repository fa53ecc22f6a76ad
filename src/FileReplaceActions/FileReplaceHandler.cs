using System.IO;
using System.Xml;
using Protect_System;
using FileActionCommon;
using UpdateContracts;

namespace FileReplaceActions
{
    /// <summary>
    /// Update handler that replaces files, keeping a backup copy.
    /// </summary>
    public sealed class FileReplaceHandler : FileActionBase, IXmlUpdater
    {
        #region Methods
        /// <summary>
        /// Saves the current file to the backup path and replaces it.
        /// </summary>
        /// <param name="afterFilesPath">Path of the file being replaced.</param>
        /// <param name="currentFilesPath">Path of the new files.</param>
        /// <param name="node">File's element from the listing.</param>
        public void UpdateNode(string afterFilesPath, string currentFilesPath, XmlElement node)
        {
            string origin, safetyName;
            ReadFileNames(node, out origin, out safetyName);
            string safeOriginalFile = CombineInside(afterFilesPath, safetyName);
            string safeBackupFile = CombineInside(Path.Combine(currentFilesPath, StringTable.Get(22)), safetyName);
            // The package file is found by the listing name, while the installed file and its
            // backup use the target name.
            string safePackageFile = CombineInside(currentFilesPath, origin);
            // The current file is copied to the backup before it is overwritten. Swapping these
            // two steps would back up the new file instead of the old one.
            CopyFileIfExists(safeOriginalFile, safeBackupFile);
            CopyFileIfExists(safePackageFile, safeOriginalFile);
        }

        /// <summary>
        /// Restores the file from the backup path, or deletes it when there is no backup.
        /// </summary>
        /// <param name="afterFilesPath">Path of the file being restored.</param>
        /// <param name="currentFilesPath">Path that holds the backup folder.</param>
        /// <param name="node">File's element from the listing.</param>
        public void InsertNode(string afterFilesPath, string currentFilesPath, XmlElement node)
        {
            string origin, safetyName;
            ReadFileNames(node, out origin, out safetyName);
            string safeOriginalFile = CombineInside(afterFilesPath, safetyName);
            string safeBackupFile = CombineInside(Path.Combine(currentFilesPath, StringTable.Get(22)), safetyName);
            // Without a backup copy, the installed file is deleted rather than left as the package
            // wrote it.
            if (!File.Exists(safeBackupFile))
            {
                File.Delete(safeOriginalFile);
                return;
            }
            // This overwrites the installed file with the backup copy.
            CopyFileIfExists(safeBackupFile, safeOriginalFile);
        }

        #endregion
    }
}
