/*
 * Builds one self-contained HTML page from a ScanReport and writes it to disk. WriteHtml adds a
 * fixed style block, then a summary table one Row call at a time, then either a threat table or a
 * no-threat note, and last a footer stamped with the current time. Every scan value passes through
 * Html before it is added. The page is built fully in a StringBuilder and written in one call at
 * the end, so nothing is written if building it throws.
 */
using System;
using System.IO;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 导出 HTML 查杀报告：单个 UTF-8 页面，内联样式，不含脚本和外部文件。
    /// </summary>
    internal static class ReportWriter
    {
        /// <summary>
        /// Writes the report as it stands now, so ignore and quarantine actions taken after the
        /// scan are included. Every value from the scan is HTML-encoded. IO errors propagate to the
        /// caller.
        /// </summary>
        public static void WriteHtml(ScanReport report, string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\r\n<html lang=\"zh-CN\">\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<title>优盘查杀报告</title>\r\n<style>\r\n");
            sb.Append("body{font-family:\"Microsoft YaHei\",\"Segoe UI\",sans-serif;color:#132b2a;background:#f4f9f8;margin:0;padding:24px}\r\n");
            sb.Append("h1{font-size:22px;margin:0 0 16px;color:#015656}h2{font-size:16px;margin:24px 0 8px}\r\n");
            sb.Append("table{border-collapse:collapse;width:100%;background:#fff;border:1px solid #deece9}\r\n");
            sb.Append("th,td{padding:8px 10px;border-bottom:1px solid #deece9;text-align:left;vertical-align:top;font-size:13px}\r\n");
            sb.Append("th{background:#f9fcfb;color:#5b736f}.info th{width:120px}.sub{color:#667e7a;font-size:12px;word-break:break-all}\r\n");
            // The class names .r0 to .r4 pair with the int value of RiskLevel that is appended at
            // the risk cell, Info (0) through Critical (4). A new RiskLevel member needs a
            // matching class here or its text is drawn uncoloured.
            sb.Append(".r0{color:#597076}.r1{color:#3573b4}.r2{color:#d87d22}.r3{color:#be3539}.r4{color:#9a2129}.risk{font-weight:bold}\r\n");
            sb.Append("</style>\r\n</head>\r\n<body>\r\n<h1>优盘病毒查杀报告</h1>\r\n<table class=\"info\">\r\n");

            // Error wins over Cancelled, and "已完成" appears only when neither is set. The limit
            // note is then added to whichever state was chosen: a stopped scan that also hit the
            // file cap shows the stop text followed by the limit text.
            string state = report.Error != null ? "扫描异常：" + report.Error : report.Cancelled ? "已停止，结果仅覆盖已检查的文件" : "已完成";
            if (report.LimitReached) state += "（已达到文件数量上限，部分文件未检查）";
            Row(sb, "扫描对象", report.Target.DisplayName + "（" + report.Target.RootPath + "）");
            Row(sb, "扫描模式", report.Options.ModeText);
            Row(sb, "开始时间", report.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            Row(sb, "结束时间", report.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            Row(sb, "用时", Theme.FormatDuration(report.Duration));
            // N0 adds digit grouping in the current culture, so 15000 files shows as "15,000"
            // under a Chinese or English culture.
            Row(sb, "扫描文件", report.FilesScanned.ToString("N0") + " 个（文件夹 " + report.Directories.ToString("N0") + " 个，跳过 " + report.Skipped.ToString("N0") + " 个）");
            Row(sb, "数据量", Theme.FormatSize(report.BytesScanned));
            Row(sb, "扫描状态", state);
            Row(sb, "病毒库版本", SignatureDatabase.Version);
            // CountAtLeast is inclusive, so the "高危" figure counts Critical threats as well as
            // High ones.
            Row(sb, "发现风险", report.ThreatCount + " 个，其中高危 " + report.CountAtLeast(RiskLevel.High) + " 个");
            sb.Append("</table>\r\n<h2>风险文件</h2>\r\n");

            // ThreatCount is Threats.Count, so ignored and quarantined threats still count here
            // and still get rows below.
            if (report.ThreatCount == 0)
            {
                sb.Append("<p>本次扫描未发现风险文件。</p>\r\n");
            }
            else
            {
                sb.Append("<table>\r\n<tr><th>文件</th><th>检测结果</th><th>级别</th><th>状态</th><th>说明</th></tr>\r\n");
                foreach (Threat t in report.Threats)
                {
                    // A null or empty ActionNote adds nothing. Otherwise the note sits in a small
                    // grey line under the state text.
                    string note = string.IsNullOrEmpty(t.ActionNote) ? "" : "<div class=\"sub\">" + Html(t.ActionNote) + "</div>";
                    string sha = string.IsNullOrEmpty(t.Sha256) ? "" : "<div class=\"sub\">SHA-256：" + Html(t.Sha256) + "</div>";
                    sb.Append("<tr><td>").Append(Html(t.FileName)).Append("<div class=\"sub\">").Append(Html(t.RelativePath)).Append("</div></td>");
                    sb.Append("<td>").Append(Html(t.FriendlyName)).Append("<div class=\"sub\">").Append(Html(t.TechnicalName)).Append("</div></td>");
                    // The enum is cast to int only to pick the colour class. The visible label
                    // still goes through Html.
                    sb.Append("<td class=\"risk r").Append((int)t.Risk).Append("\">").Append(Html(t.RiskText)).Append("</td>");
                    sb.Append("<td>").Append(Html(t.StateText)).Append(note).Append("</td>");
                    sb.Append("<td>").Append(Html(t.Description)).Append(sha).Append("</td></tr>\r\n");
                }
                sb.Append("</table>\r\n");
            }

            sb.Append("<p class=\"sub\">由优盘病毒查杀工具生成于 ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("。检测基于本地规则，可能存在误报或漏报。</p>\r\n</body>\r\n</html>\r\n");
            // UTF8Encoding(true) writes a byte order mark. File.WriteAllText replaces any file
            // already at path.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static void Row(StringBuilder sb, string caption, string value)
        {
            // Only the value is encoded; the caption is appended as written, so callers pass only
            // fixed text as the caption.
            sb.Append("<tr><th>").Append(caption).Append("</th><td>").Append(Html(value)).Append("</td></tr>\r\n");
        }

        /// <summary>
        /// Encodes the five characters that HTML gives a meaning; everything else, Chinese text
        /// included, stays as written.
        /// </summary>
        private static string Html(string value)
        {
            // '&' is replaced first. If it came later, the entities made for the other characters
            // would be encoded again, turning "<" into "&amp;lt;".
            return (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }
    }
}
