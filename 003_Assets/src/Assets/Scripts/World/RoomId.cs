namespace Actor.World
{
    /// <summary>Stable identities for the two production rooms.</summary>
    public static class RoomId
    {
        /// <summary>
        /// Const strings are copied into callers at compile time, so changing one needs every
        /// referencing assembly rebuilt.
        /// </summary>
        public const string MainHall = "main-hall";
        public const string Engineering = "engineering";
    }
}
