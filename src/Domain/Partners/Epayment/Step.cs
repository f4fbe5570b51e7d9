namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public enum Step
    {
        Processing,
        InnerError
    }
}
