namespace SetUp.Windows
{
    /// <summary>
    /// The checks a visibility manager runs before the data-sync set-up may show
    /// </summary>
    public interface IIPPVisibilityManagerInterface
    {
        bool DoSystemCheck();
        bool DoIPPCheck();
        bool DoSingleSeatCheck();
        bool DoCountryCheck();
        bool IsNotSampleCompanyFile();
        bool IsReadyToShowIPP();
    }
}
