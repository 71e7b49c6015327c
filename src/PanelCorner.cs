namespace StonewardsBellControl
{
    /// <summary>
    /// Which screen corner Bell Control anchors to.
    /// </summary>
    internal enum PanelCorner
    {
        /// <summary>
        /// Order matters if values are stored or compared as numbers.
        /// </summary>
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft
    }
}
