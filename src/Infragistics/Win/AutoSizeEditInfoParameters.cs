namespace Infragistics.Win
{
    /// <summary>
    /// Represents the autosize parameter info for editors
    /// </summary>
    public struct AutoSizeEditInfoParameters
    {
        /// <summary>
        /// Gets or sets autosize flag.
        /// </summary>
        public bool autoSize;
        /// <summary>
        /// Gets or sets start editor size.
        /// </summary>
        public System.Drawing.Size startSize;
        /// <summary>
        /// Gets or sets editor max size.
        /// </summary>
        public System.Drawing.Size maxSize;
        /// <summary>
        /// Gets or sets whether should add extra line for padding around text.
        /// </summary>
        public bool addExtraLineForPadding;
        /// <summary>
        /// Gets or sets padding that should be added to multi line editor height to calculate the exact editor height.
        /// </summary>
        public int multiLineTextboxHeightPadding;
    }
}
