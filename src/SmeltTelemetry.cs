/*
 * Keeps smelting run statistics as settable properties and the 15 most recent actions in a fixed
 * ring buffer. AddLog stamps each entry with local time and stores it, overwriting the oldest once
 * the buffer is full. It may also mirror the entry to the console at a level picked by category.
 * CopyLogs reads the ring oldest-first into a caller-owned list that can be reused.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace AutoSmeltInBag
{
    /// <summary>
    /// Telemetry and diagnostic logging system for Auto Smelt in Bag.
    /// Maintains statistics and a bounded circular log entry collection for real-time observability.
    /// </summary>
    public sealed class SmeltTelemetry
    {
        /// <summary>
        /// Capacity of the ring; once it is reached, each new entry displaces the oldest.
        /// </summary>
        public const int MaxLogEntries = 15;

        private readonly ManualLogSource _logger;
        private readonly Func<bool> _shouldEchoToConsole;

        public double LastScanMicroseconds { get; set; }
        public long TotalBatchesSmelted { get; set; }
        public int LastBatchesExecuted { get; set; }
        public int LastMaxBatchesCap { get; set; }
        public bool IsLowEnergyLocked { get; set; }
        public bool IsInhandProtected { get; set; }
        public int InhandItemId { get; set; }
        public string LastSkipReason { get; set; } = "就绪";
        public int ActiveFallbackCount { get; set; }

        // Fixed ring-buffer to avoid unbounded list allocations and memory churn (O(1) circular assignment)
        private readonly TransactionLogEntry[] _ring = new TransactionLogEntry[MaxLogEntries];
        /// <summary>
        /// Index of the oldest stored entry; it moves only after the ring is full.
        /// </summary>
        private int _head;
        private int _count;

        /// <summary>
        /// Both arguments may be null: without a logger nothing is echoed, and without a predicate
        /// every entry is echoed.
        /// </summary>
        public SmeltTelemetry(ManualLogSource logger = null, Func<bool> shouldEchoToConsole = null)
        {
            _logger = logger;
            _shouldEchoToConsole = shouldEchoToConsole;
        }

        /// <summary>
        /// Adds a new entry to the log ring buffer and optionally reports it.
        /// </summary>
        public void AddLog(string category, string message)
        {
            var entry = new TransactionLogEntry
            {
                Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                Category = category,
                Message = message
            };

            // While the ring is filling, _head stays 0, so the third entry lands at index 2.
            int writeIndex = (_head + _count) % MaxLogEntries;
            if (_count < MaxLogEntries)
            {
                _ring[writeIndex] = entry;
                _count++;
            }
            else
            {
                // When the ring is full, the computed index equals _head, so the oldest slot is
                // overwritten; with _head at 3, slot 3 is replaced and _head moves to 4.
                _ring[_head] = entry;
                _head = (_head + 1) % MaxLogEntries;
            }

            if (_logger != null)
            {
                var shouldEcho = _shouldEchoToConsole == null || _shouldEchoToConsole();
                if (shouldEcho)
                {
                    string formattedMessage = "[" + category + "] " + message;
                    // The first case logs as an error and the four after it as warnings; any other
                    // category, including null, logs as info.
                    switch (category)
                    {
                        case "异常":
                            _logger.LogError(formattedMessage);
                            break;
                        case "低电":
                        case "降级":
                        case "满包":
                        case "回滚":
                            _logger.LogWarning(formattedMessage);
                            break;
                        default:
                            _logger.LogInfo(formattedMessage);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears all stored transaction log entries.
        /// </summary>
        public void ClearLogs()
        {
            _head = 0;
            _count = 0;
            // Clearing the slots also drops the references to old entries.
            Array.Clear(_ring, 0, _ring.Length);
        }

        /// <summary>
        /// Copies chronologically ordered log entries to the target destination list.
        /// </summary>
        public void CopyLogs(List<TransactionLogEntry> destination)
        {
            // The destination is emptied first, so afterwards it holds only the ring's contents.
            destination.Clear();
            for (int i = 0; i < _count; i++)
            {
                // Reading starts at _head, so entries come out oldest first even after wrapping.
                int readIndex = (_head + i) % MaxLogEntries;
                destination.Add(_ring[readIndex]);
            }
        }

        /// <summary>
        /// Resets session telemetry metrics to default zero/initial states for a new game load.
        /// </summary>
        public void ResetSessionTelemetry()
        {
            // TotalBatchesSmelted and the log are left untouched, so they carry across resets.
            LastScanMicroseconds = 0;
            LastBatchesExecuted = 0;
            LastMaxBatchesCap = 0;
            IsLowEnergyLocked = false;
            IsInhandProtected = false;
            InhandItemId = 0;
            LastSkipReason = "等待存档加载";
            ActiveFallbackCount = 0;
        }
    }
}
