namespace RaldaVia.Update.Common
{
    /// <summary>
    /// What XmlPatcher does with the nodes that a component selects.
    /// </summary>
    public enum XmlUpdateAction
    {
        UpdateAttribute,
        InsertElement,
        DeleteNode
    }
}
