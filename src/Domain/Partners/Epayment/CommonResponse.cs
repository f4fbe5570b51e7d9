namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class CommonResponse<T>
    {
        public CommonResponse(T value, string message, Result result)
        {
            Value = value;
            Message = message;
            Result = result;
        }

        public T Value { get; }
        public string Message { get; }
        public Result Result { get; }
    }
}
