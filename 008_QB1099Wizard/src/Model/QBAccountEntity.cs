namespace QB1099Wizard.Model
{
    /// <summary>
    /// An expense account and the 1099 box its payments are reported in (empty when not mapped).
    /// </summary>
    public class QBAccountEntity
    {
        public int Id { get; set; }
        public string Account { get; set; }
        public string Box { get; set; }
    }
}
