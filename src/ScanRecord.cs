/*
 * ScanRecord holds one scan's summary (target, mode, counts, bytes, duration and cancel/complete
 * flags) as plain public fields with no behaviour.
 */
using System;

namespace Welraro.UsbScanner
{
    /// <summary>扫描历史记录（轻量，不保存完整结果列表）</summary>
    internal sealed class ScanRecord
    {
        public DateTime StartedAt;
        public string Target;
        public string Mode;
        public int Files;
        public int Threats;
        public int High;
        public long Bytes;
        public int Seconds;
        public bool Cancelled;
        public bool Completed;
    }
}
