namespace Callbacks
{
    /// <summary>
    /// Receives a size or a position of the download.
    /// </summary>
    public delegate void IndexHandler(int index);
}
