namespace BrisaTec
{
    /// <summary>
    /// Marks the end of a call's own arguments, so that what follows (the caller's file and line)
    /// is never taken for a message argument.
    /// </summary>
    public struct ParamGuard
    {
        public static readonly ParamGuard Default = default(ParamGuard);
        public static readonly ParamGuard Null = default(ParamGuard);
    }
}
