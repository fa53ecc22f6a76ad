using System.Xml.Serialization;

namespace StatusModels
{
    /// <summary>
    /// Describes the status of an update.
    /// </summary>
    [XmlRoot("status")]
    public class UpdateStatus
    {
        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UpdateStatus() { }
        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="updateID"></param>
        /// <param name="updateSize"></param>
        public UpdateStatus(string updateID, int updateSize)
        {
            // XmlSerializer builds instances through the parameterless constructor. Both values
            // are written as attributes, updateId and updateSize, of the status element.
            UpdateId = updateID;
            UpdateSize = updateSize;
        }
        #endregion

        #region Fields
        /// <summary>
        /// The version of the information requested.
        /// </summary>
        [XmlAttribute("updateId")]
        public string UpdateId;

        /// <summary>
        /// The size of the information.
        /// </summary>
        [XmlAttribute("updateSize")]
        public int UpdateSize;
        #endregion
    }
}
