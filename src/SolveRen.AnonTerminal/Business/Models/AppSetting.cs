/*
 * A key and value setting row with an active flag. SetKey and SetValue are null when unset.
 */
namespace Business.Models
{
    public class AppSetting
    {
        public int Id { get; set; }
        public string? SetKey { get; set; }
        public string? SetValue { get; set; }
        public bool IsActive { get; set; }
    }
}
