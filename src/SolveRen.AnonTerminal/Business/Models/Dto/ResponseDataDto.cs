/*
 * The result of sending an announcement: success and failure entries, the related personnel, a
 * batch GuidId and a school code.
 */
namespace Business.Models.Dto
{
    public class ResponseDataDto
    {
        public SuccessList[] UnSuccessList { get; set; } 
        public SuccessList[] SuccessList { get; set; } 
        public Personnel Personnel { get; set; } 
        public Guid GuidId { get; set; }
        public string SchoolCode { get; set; }
    }
    /// <summary>
    /// Both arrays above use this type. Each entry pairs a ReceivedAnnouncement with client user
    /// names and type strings.
    /// </summary>
    public class SuccessList
    {
        public ReceivedAnnouncement StudentMovement { get; set; }
        public List<string> ClientUserName { get; set; }
        public string SuccessType { get; set; }
        public string ClientType { get; set; }
    }
}
