namespace Renrilix.Partners.Domain.Partners.Qiwi
{
    public enum Status
    {
        Paid
    }
}
