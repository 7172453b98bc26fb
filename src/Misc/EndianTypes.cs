namespace LFSRecord2.Misc
{
    /// <summary>
    /// The byte order of multi-byte values in a file.
    /// </summary>
    public enum EndianTypes
    {
        LittleEndian,
        BigEndian
    }
}
