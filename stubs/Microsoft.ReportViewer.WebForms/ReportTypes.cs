// Stand-in for the ReportViewer WebForms package (not served on NuGet), written for this project: the
// report model only holds lists of these types, so they carry no members.
namespace Microsoft.Reporting.WebForms
{
    public class ReportDataSource
    {
    }

    public class ReportParameter
    {
    }
}
