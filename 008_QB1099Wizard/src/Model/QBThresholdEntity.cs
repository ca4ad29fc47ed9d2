namespace QB1099Wizard.Model
{
    /// <summary>
    /// A 1099 box and the amount a vendor's payments in that box must reach to be reported.
    /// </summary>
    public class QBThresholdEntity
    {
        public string Box { get; set; }
        public double Threshold { get; set; }
    }
}
