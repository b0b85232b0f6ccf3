namespace App.Logging
{
    /// <summary>
    /// The engine's hidden texts (statuses, job types, parameter keys, messages), addressed by
    /// offset. They are read by the same hidden-string reader as the service settings' texts,
    /// Embedded.StringTable, compiled into this assembly; it looks for its table among this
    /// assembly's resources, which the source does not ship, so every read fails.
    /// </summary>
    internal static class StringTable
    {
        internal static string GetString(int offset)
        {
            return Embedded.StringTable.ReadString(offset);
        }
    }
}
