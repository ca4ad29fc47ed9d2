// Stand-in for the host's country setting of the open company file, read by part 003's set-up gate.
namespace ManagedCommon.Utils
{
    public partial class ProxyToQb
    {
        /// <summary>Country code of the open company file ("US", "CA", "UK", ...); unset until the host opens a file.</summary>
        public static string CompanyCountry { get; set; }

        /// <summary>Canada and UK files are excluded; an unset country answers as excluded too, so the gate stays closed until a country is set.</summary>
        public bool IsCountryCAUK()
        {
            return string.IsNullOrEmpty(CompanyCountry) || CompanyCountry == "CA" || CompanyCountry == "UK";
        }
    }
}
