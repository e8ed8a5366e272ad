/*
 * Checks that the report templates ship as embedded resources of the assembly holding
 * ReportTemplateHelper, each containing a title placeholder. It also checks that filling the daily
 * template's row and title placeholders gives the expected HTML.
 */
using System.IO;
using GoldMonitorService.Helpers;
using Xunit;

namespace ServiceHost.Tests
{
    public class TemplateTests
    {
        // LoadReportTemplate reads its caller's assembly, so the templates are read here from ServiceHost's.
        private static string Template(ReportTemplateType type)
        {
            // The resource name is the namespace prefix plus the enum name, such as
            // GoldMonitorService.Templates.DailyReport.html. A missing template gives a null
            // stream, and the StreamReader constructor then throws.
            using (var stream = typeof(ReportTemplateHelper).Assembly.GetManifestResourceStream("GoldMonitorService.Templates." + type + ".html"))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void EveryTemplateIsEmbeddedAndDailyReportFills()
        {
            // Every enum value must have a template, so adding a value without embedding its file
            // fails this loop.
            foreach (ReportTemplateType type in System.Enum.GetValues(typeof(ReportTemplateType)))
            {
                Assert.Contains("<!--title -->", Template(type));
            }

            string row = ReportTemplateHelper.CreateRowCells("odd", "2026-12-13", "42");
            string report = ReportTemplateHelper.ReplaceContent(Template(ReportTemplateType.DailyReport), ReportTemplateHelper.TagTypes.DailyDataRows, row);
            report = ReportTemplateHelper.ReplaceContent(report, "title", "Daily");

            // Carriage returns are removed so the check holds whatever line endings the template
            // file uses.
            Assert.Contains("<table>\n<tr class=\"odd\"><td>2026-12-13</td><td>42</td></tr>", report.Replace("\r", ""));
            Assert.Contains("<title>Daily</title>", report);
            Assert.DoesNotContain("<!--dailyDataRows -->", report);
        }
    }
}
