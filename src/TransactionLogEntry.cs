/*
 * Holds one categorized log line; ToString renders bracketed timestamp, bracketed category, then
 * message.
 */
using BepInEx.Logging;

namespace AutoSmeltInBag
{
    public struct TransactionLogEntry
    {
        public string Timestamp;
        public string Category;
        public string Message;

        public override string ToString() => $"[{Timestamp}] [{Category}] {Message}";
    }
}
