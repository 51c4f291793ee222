/*
 * Enumerates possible customer data origins, numbered from zero in declaration order.
 */
namespace SytaRen.TransferModel.Customer
{
    public enum DataSource
    {
        Local, UniLogin, Research, Scolio
    }
}
