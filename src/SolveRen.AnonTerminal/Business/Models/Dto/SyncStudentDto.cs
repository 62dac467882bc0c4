/*
 * A student and parent row for synchronisation, with the same property names and order as
 * AnnouncemetStudentData, so values can be copied field by field. The one difference is that
 * CardNumber and Password are declared non-nullable here. They have no initializers, so they still
 * start null.
 */
namespace Business.Models.Dto
{
    public class SyncStudentDto
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public int ClassroomId { get; set; }
        public string? ClassroomName { get; set; }
        public string? StudentImageUrl { get; set; }
        public string? StudentSoundUrl { get; set; }
        public bool AnnouncementClass { get; set; }
        public string? StudentNameSurname { get; set; }
        public int StudentParentId { get; set; }
        public int ParentId { get; set; }
        public string? ParentNameSurname { get; set; }
        public string? ParentMobilePhone { get; set; }
        public string? ParentImageUrl { get; set; }
        public bool ParentIsActive { get; set; }
        public string? ParentType { get; set; }
        public bool SendSms { get; set; }
        public bool IsParent { get; set; }
        public string CardNumber { get; set; }
        public string Password { get; set; }
    }
}
