namespace ADSync_CGP
{
    /// <summary>
    /// Levels of Log.Write: 0 is always written, higher levels only up to the configured LogLevel
    /// </summary>
    public static class LogLevel
    {
        public const int ERROR = 1;
        public const int WARNING = 2;
    }
}
