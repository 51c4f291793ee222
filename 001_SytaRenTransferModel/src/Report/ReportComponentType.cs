/*
 * Kinds of report components, numbered from zero in declaration order.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Report
{
    public enum ReportComponentType
    {
        TextField,
        Attention,
        Title,
        Graph,
        Notes,
        Misread
    }
}
