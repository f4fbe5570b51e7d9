namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public enum Result
    {
        Ok,
        Success,
        Warning,
        Failure,
        InnerError,
        IllegalParameters
    }
}
