namespace FenraTor.Printing
{
    /// <summary>
    /// Define printing versions
    /// </summary>
    public enum PrintVersions
    {
        /// <summary>
        /// First member, so a default or unset value means Release.
        /// </summary>
        Release,
        Revision1,
        Revision2,
        Revision3,
        Revision4,
    }
}
