namespace olbu.WizardControls
{
	/// <summary>
	/// The company-file page of a whole-PC plan; Continue leads on to the other file sets (BackupAll).
	/// </summary>
	public class BackupMultiQB : BackupQB
	{
	}
}
