/*
 * Builds HTML report text from templates embedded as manifest resources. A caller loads a template
 * by report type, then fills it by replacing HTML comment markers of the form <!--name --> with
 * generated content. That content is built with the row and link helpers. Tag enum values are
 * turned into marker names by a private lookup before replacement.
 */
using System;
using System.IO;
using System.Reflection;

namespace GoldMonitorService.Helpers
{
    /// <summary>
    /// 報表樣板輔助
    /// </summary>
    internal static class ReportTemplateHelper
    {
        /// <summary>
        /// 讀取報表樣板
        /// </summary>
        /// <param name="templateType">報表類型</param>
        /// <returns></returns>
        public static string LoadReportTemplate(ReportTemplateType templateType)
        {
            Stream stream = null;
            // This stays empty when no resource matches, so a missing template or an unlisted
            // report type yields an empty string rather than null or an exception.
            string template = string.Empty;

            switch (templateType)
            {
                case ReportTemplateType.DailyReport:
                    // GetCallingAssembly looks for the resource in the assembly of the method that
                    // called this one, so each resource name must exist in that assembly.
                    stream = Assembly.GetCallingAssembly().GetManifestResourceStream("GoldMonitorService.Templates.DailyReport.html");
                    break;
                case ReportTemplateType.WeeklyReport:
                    stream = Assembly.GetCallingAssembly().GetManifestResourceStream("GoldMonitorService.Templates.WeeklyReport.html");
                    break;
                case ReportTemplateType.MonthlyReport:
                    stream = Assembly.GetCallingAssembly().GetManifestResourceStream("GoldMonitorService.Templates.MonthlyReport.html");
                    break;
                case ReportTemplateType.DailySubPartReport:
                    stream = Assembly.GetCallingAssembly().GetManifestResourceStream("GoldMonitorService.Templates.DailySubPartReport.html");
                    break;
                case ReportTemplateType.ReportNoData:
                    stream = Assembly.GetCallingAssembly().GetManifestResourceStream("GoldMonitorService.Templates.ReportNoData.html");
                    break;

            }

            if (stream != null)
            {
                // Disposing the reader also closes the resource stream.
                using (var reader = new StreamReader(stream))
                {
                    template = reader.ReadToEnd();
                }
            }

            return template;
        }

        /// <summary>
        /// 轉換樣板文字至日報表文字
        /// </summary>
        /// <param name="template"></param>
        /// <param name="tag"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string ReplaceContent(string template, string tag, string content)
        {
            // The marker has exactly one space before the closing dashes. Tag "title" gives
            // "<!--title -->", so "<!--title-->" in a template would not match. Replace
            // substitutes every occurrence, and a template without the marker comes back
            // unchanged.
            string rvalue = string.Format("<!--{0} -->", tag);

            return template.Replace(rvalue, content);
        }

        /// <summary>
        ///  轉換樣板文字至日報表文字
        /// </summary>
        /// <param name="template"></param>
        /// <param name="tag"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string ReplaceContent(string template, TagTypes tag, string content)
        {
            // Values with no mapping, such as None, get no real marker name and so target none of
            // the named markers.
            string realTag = GetTagName(tag);
            string rvalue = string.Format("<!--{0} -->", realTag);

            return template.Replace(rvalue, content);
        }

        /// <summary>
        /// 取得樣板標籤內容
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private static string GetTagName(TagTypes tag)
        {
            // Maps each tag to the marker name used in the templates. ReportTitle is the one case
            // whose name ("title") differs from its enum member name.
            switch (tag)
            {
                case TagTypes.DailyDataRows:
                    return "dailyDataRows";
                case TagTypes.MonitorPeriod:
                    return "monitorPeriod";
                case TagTypes.ReportTitle:
                    return "title";
                case TagTypes.DailyTotalRow:
                    return "dailyTotalRow";
                case TagTypes.WeeklyDataRows:
                    return "weeklyDataRows";
                case TagTypes.WeeklyTotalRow:
                    return "weeklyTotalRow";
                case TagTypes.DailySubPart:
                    return "dailySubPart";
                case TagTypes.MonthlyDataRows:
                    return "monthlyDataRows";
                case TagTypes.MonthlyTotalRow:
                    return "monthlyTotalRow";
            }
            return string.Empty;
        }

        /// <summary>
        /// 建立超連結
        /// </summary>
        /// <param name="text"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public static string CreateLink(string text, string link)
        {
            // The arguments are placed in reverse order, so CreateLink("Daily", "d.html") gives <a
            // href="d.html">Daily</a>.
            return string.Format("<a href=\"{0}\">{1}</a>", link, text);
        }

        /// <summary>
        /// 建立Row 葉片
        /// </summary>
        /// <param name="rowStyle"></param>
        /// <param name="cellValues"></param>
        /// <returns></returns>
        public static string CreateRowCells(string rowStyle, params string[] cellValues)
        {
            string rvalue = string.Empty;

            // Values are inserted verbatim, so a cell can hold markup such as a CreateLink result.
            // For example, CreateRowCells("odd", "A", "3") gives <tr
            // class="odd"><td>A</td><td>3</td></tr>, and passing no values gives <tr
            // class="odd"></tr>.
            foreach (var cellValue in cellValues)
            {
                rvalue += string.Format("<td>{0}</td>", cellValue);
            }

            string row = string.Format("<tr class=\"{0}\">{1}</tr>", rowStyle, rvalue);
            return row;

        }

        /// <summary>
        /// Tag 類別
        /// </summary>
        public enum TagTypes
        {
            /// <summary>
            /// The explicit numbers keep each member's value fixed. None is the default and has no
            /// marker name.
            /// </summary>
            None = 0,
            ReportTitle = 1,
            MonitorPeriod = 2,
            DailyDataRows = 3,
            DailyTotalRow = 4,
            WeeklyDataRows = 5,
            WeeklyTotalRow = 6,
            DailySubPart = 7,
            MonthlyDataRows = 8,
            MonthlyTotalRow = 9
        }
    }
}
