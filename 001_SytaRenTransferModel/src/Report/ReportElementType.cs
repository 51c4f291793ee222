/*
 * Kinds of report elements; inserting values mid-list renumbers the later ones.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Report
{
public enum ReportElementType
{
    Text,
    Header,
    Title,
    Image,
    Graph,
    Label,
    Circle,
    Percentage,
    TitleOverview,
};

}
