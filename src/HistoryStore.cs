using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 扫描历史：每次扫描保存一条摘要，只保留最近 60 次。
    /// </summary>
    internal sealed class HistoryStore
    {
        private const int MaxRecords = 60;
        /// <summary>
        /// Load ignores a file that does not begin with this value.
        /// </summary>
        private const int Magic = 0x4C534831;
        private readonly string _path;
        /// <summary>
        /// Newest first, the order Save writes.
        /// </summary>
        private readonly List<ScanRecord> _records = new List<ScanRecord>();

        public HistoryStore(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>
        /// Records one scan at the front and drops the oldest beyond 60, then saves.
        /// </summary>
        public void Add(ScanReport report)
        {
            ScanRecord record = new ScanRecord();
            record.StartedAt = report.StartedAt;
            record.Target = report.Target.DisplayName;
            record.Mode = report.Options.ModeText;
            record.Files = report.FilesScanned;
            record.Threats = report.ThreatCount;
            record.High = report.CountAtLeast(RiskLevel.High);
            record.Bytes = report.BytesScanned;
            record.Seconds = (int)report.Duration.TotalSeconds;
            record.Cancelled = report.Cancelled;
            record.Completed = report.Completed;

            _records.Insert(0, record);
            if (_records.Count > MaxRecords) _records.RemoveRange(MaxRecords, _records.Count - MaxRecords);
            Save();
        }

        /// <summary>
        /// A copy, newest first.
        /// </summary>
        public List<ScanRecord> GetRecords()
        {
            return new List<ScanRecord>(_records);
        }

        /// <summary>
        /// UTF-8 with a byte order mark, so Excel reads the Chinese text. Fields holding a comma,
        /// a quote or a line break are quoted.
        /// </summary>
        public bool ExportCsv(string path, out string error)
        {
            error = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("扫描时间,扫描对象,扫描模式,文件数,数据量,风险数,高危数,耗时(秒),状态\r\n");
                for (int i = 0; i < _records.Count; i++)
                {
                    ScanRecord r = _records[i];
                    // Cancelled takes priority over Completed, as on the history page.
                    string state = r.Cancelled ? "已停止" : r.Completed ? "已完成" : "异常";
                    string[] fields = { r.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"), r.Target, r.Mode, r.Files.ToString(), Theme.FormatSize(r.Bytes),
                        r.Threats.ToString(), r.High.ToString(), r.Seconds.ToString(), state };
                    for (int j = 0; j < fields.Length; j++)
                    {
                        if (j > 0) sb.Append(',');
                        sb.Append(CsvField(fields[j]));
                    }
                    sb.Append("\r\n");
                }
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// A wrong header, a wrong version or a count outside 0..60 leaves the list empty. A read
        /// error partway keeps the records read so far.
        /// </summary>
        private void Load()
        {
            _records.Clear();
            if (!File.Exists(_path)) return;
            try
            {
                using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1) return;
                    int count = reader.ReadInt32();
                    if (count < 0 || count > MaxRecords) return;
                    for (int i = 0; i < count; i++)
                    {
                        ScanRecord r = new ScanRecord();
                        r.StartedAt = DateTime.FromBinary(reader.ReadInt64());
                        r.Target = reader.ReadString();
                        r.Mode = reader.ReadString();
                        r.Files = reader.ReadInt32();
                        r.Threats = reader.ReadInt32();
                        r.High = reader.ReadInt32();
                        r.Bytes = reader.ReadInt64();
                        r.Seconds = reader.ReadInt32();
                        r.Cancelled = reader.ReadBoolean();
                        r.Completed = reader.ReadBoolean();
                        _records.Add(r);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes to a .tmp file and then swaps it in, so a failed write leaves the previous file
        /// untouched. The field order must match Load exactly.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                string tempPath = _path + ".tmp";
                using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
                {
                    writer.Write(Magic);
                    writer.Write(1);
                    writer.Write(_records.Count);
                    for (int i = 0; i < _records.Count; i++)
                    {
                        ScanRecord r = _records[i];
                        writer.Write(r.StartedAt.ToBinary());
                        writer.Write(r.Target ?? "");
                        writer.Write(r.Mode ?? "");
                        writer.Write(r.Files);
                        writer.Write(r.Threats);
                        writer.Write(r.High);
                        writer.Write(r.Bytes);
                        writer.Write(r.Seconds);
                        writer.Write(r.Cancelled);
                        writer.Write(r.Completed);
                    }
                }
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tempPath, _path);
            }
            catch { }
        }
    }
}
