namespace ToolsF
{
    public static class GlobalToolsF
    {
        /// <summary>
        /// Orezaný reťazec, alebo null pre null a prázdny reťazec.
        /// </summary>
        public static string TrimOrDefault(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
