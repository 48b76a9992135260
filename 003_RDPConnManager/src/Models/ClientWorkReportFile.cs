/*
 * A named HTML report file with its session count and billable hours.
 */
namespace RDPConnManager.Models;

public sealed record ClientWorkReportFile(
    string FileName, string Html, int Sessions, double BillableHours);
