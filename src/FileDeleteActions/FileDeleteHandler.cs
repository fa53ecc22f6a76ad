/*
 * Deletes a listed file from the after-files folder once it has been copied into a backup
 * subfolder of the current-files folder. InsertNode copies that backup back. Both methods build
 * the same two paths with ReadFileNames and CombineInside, so a name that escapes either folder
 * throws before any copy or delete.
 */
using System.IO;
using System.Xml;
using Protect_System;
using FileActionCommon;
using UpdateContracts;

namespace FileDeleteActions
{
    /// <summary>
    /// Update handler that deletes files, keeping a backup copy.
    /// </summary>
    public sealed class FileDeleteHandler : FileActionBase, IXmlUpdater
    {
        public void UpdateNode(string afterFilesPath, string currentFilesPath, XmlElement node)
        {
            string origin, safetyName;
            ReadFileNames(node, out origin, out safetyName);
            string safeFile = CombineInside(afterFilesPath, safetyName);
            string safeBackupFile = CombineInside(Path.Combine(currentFilesPath, StringTable.Get(22)), safetyName);
            // The backup is made before the delete; if the file is already gone, nothing is
            // copied.
            CopyFileIfExists(safeFile, safeBackupFile);
            File.Delete(safeFile);
        }

        public void InsertNode(string afterFilesPath, string currentFilesPath, XmlElement node)
        {
            string origin, safetyName;
            ReadFileNames(node, out origin, out safetyName);
            string safeFile = CombineInside(afterFilesPath, safetyName);
            string safeBackupFile = CombineInside(Path.Combine(currentFilesPath, StringTable.Get(22)), safetyName);
            // When no backup exists, the copy is skipped and nothing is restored.
            CopyFileIfExists(safeBackupFile, safeFile);
        }
    }
}
