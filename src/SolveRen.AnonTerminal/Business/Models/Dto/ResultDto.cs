/*
 * Two result envelopes. ResultDto has separate success and error messages, one object and a list.
 * ResultDtoV2 has one message that defaults to empty, plus one payload.
 */
namespace Business.Models.Dto
{
    public class ResultDto
    {
        public bool Success { get; set; }
        public string SuccessMessage { get; set; }
        public string ErrorMessage { get; set; }
        public object? ReturnData { get; set; }
        public ICollection<object>? ReturnDataList { get; set; }
    }
    public class ResultDtoV2
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public object? Payload { get; set; }
    }
}
