using System.Xml;

namespace UpdateContracts
{
    /// <summary>
    /// Handler that applies one component of a patch and reverts it.
    /// </summary>
    public interface IXmlUpdater
    {
        /// <summary>
        /// Applies the component.
        /// </summary>
        /// <param name="updateFolder">Application folder.</param>
        /// <param name="cacheFolder">Cache folder that holds the package.</param>
        /// <param name="node">Component's element from the patch document.</param>
        void UpdateNode(string updateFolder, string cacheFolder, XmlElement node);

        /// <summary>
        /// Reverts the component.
        /// </summary>
        /// <param name="updateFolder">Application folder.</param>
        /// <param name="cacheFolder">Cache folder that holds the package.</param>
        /// <param name="node">Component's element from the patch document.</param>
        void InsertNode(string updateFolder, string cacheFolder, XmlElement node);
    }
}
