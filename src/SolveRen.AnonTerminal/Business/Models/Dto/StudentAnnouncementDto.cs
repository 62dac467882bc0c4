/*
 * An announcement addressed to named clients. The constructor creates an empty StudentMovement,
 * but ClientUserName and SchoolCode stay null until set.
 */
namespace Business.Models.Dto
{
    public class StudentAnnouncementDto
    {
        public StudentAnnouncementDto()
        {
            StudentMovement = new ReceivedAnnouncementClient();
        }
        public ReceivedAnnouncementClient StudentMovement { get; set; }
        public ICollection<string> ClientUserName { get; set; }
        public string SchoolCode { get; set; }


    }
}
