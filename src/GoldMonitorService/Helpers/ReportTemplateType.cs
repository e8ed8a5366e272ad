/*
 * Lists the report templates; each value's name forms part of an embedded resource name.
 */
namespace GoldMonitorService.Helpers
{
    /// <summary>
    /// 報表樣板類型
    /// </summary>
    public enum ReportTemplateType
    {
        DailyReport,
        WeeklyReport,
        MonthlyReport,
        DailySubPartReport,
        ReportNoData
    }
}
