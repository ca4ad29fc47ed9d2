/*
 * Defines the lowercase string SKU identifiers as constants in one class. Because they are const,
 * their values are compiled into any code that reads them, so changing one means rebuilding that
 * code as well.
 */
namespace OnlineBackup.QB_Comm
{
    class QBSkus
    {
            public const string FenriVexPro = "pro";
            public const string FenriVexBasic = "basic";
            public const string Accountant = "accountant";
            public const string SuperPro = "superpro";
            public const string Contractor = "contractor";
            /// <summary>
            /// Most names here come in pairs whose values differ only by a leading "bel", such as
            /// "contractor" and "belcontractor". BelAccountant breaks that pattern with the
            /// shortened "belacct".
            /// </summary>
            public const string BelContractor = "belcontractor";
            public const string Bel = "bel";
            public const string BelAccountant = "belacct";
            public const string Nonprofit = "nonprofit";
            public const string BelNonprofit = "belnonprofit";
            public const string Wholesale = "wholesale";
            public const string BelWholesale = "belwholesale";
            public const string Retail = "retail";
            public const string BelRetail = "belretail";
            public const string Professional = "professional";
            public const string BelProfessional = "belprofessional";
            public const string AtomLimited = "atomlimited";
            public const string Atom = "atom";
            public const string Neutron = "neutron";
            public const string MasNeutron = "masneutron";
        
    }
}
