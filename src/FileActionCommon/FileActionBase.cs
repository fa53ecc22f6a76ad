using System;
using System.IO;
using System.Xml;

namespace FileActionCommon
{
    public class FileActionBase
    {
        /// <summary>
        /// Copy one file to another place.
        /// </summary>
        /// <param name="orignial">Original file.</param>
        /// <param name="destination">New file.</param>
        protected void CopyFileIfExists(string orignial, string destination)
        {
            // The folder is taken from the destination so that a missing target folder can be
            // created before copying.
            string safeDir = Path.GetDirectoryName(destination);
            if (File.Exists(orignial))
            {
                // The folder is created only when the source exists, so a missing source leaves no
                // empty folder behind.
                if (!Directory.Exists(safeDir))
                    Directory.CreateDirectory(safeDir);
                // Overwrite is on, so an existing destination file is replaced.
                File.Copy(orignial, destination, true);
            }
        }

        /// <summary>
        /// Combines a folder with a file name from the listing, keeping the result inside that folder.
        /// </summary>
        /// <param name="baseDir">Folder that must contain the file.</param>
        /// <param name="name">File name relative to the folder.</param>
        protected static string CombineInside(string baseDir, string name)
        {
            // An empty or null folder means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string full = Path.GetFullPath(Path.Combine(root, name));
            // The trailing separator keeps a sibling such as C:\app2\x from passing as inside
            // C:\app.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            // The comparison ignores case.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File name is outside the target folder: " + name);
            return full;
        }

        protected static void ReadFileNames(XmlElement node, out string origin, out string safetyName)
        {
            origin = node.GetAttribute("originalVersion");
            // An empty string also covers a missing attribute. The listing name falls back to
            // "name", and the target name falls back to the listing name.
            if (string.Empty == origin) origin = node.GetAttribute("name");
            safetyName = node.GetAttribute("files");
            if (string.Empty == safetyName) safetyName = origin;
        }
    }
}
