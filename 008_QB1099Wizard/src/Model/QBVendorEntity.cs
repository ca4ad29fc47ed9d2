using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows;
using ManagedCommon.Utils.Tracing;
using Common = QB1099Wizard.Utils.Constants;

namespace QB1099Wizard.Model
{
    public class QBVendorEntity : IDataErrorInfo
    {
        int _Id;
        string _Zip;
        bool _Is1099;
        string _City;
        string _State;
        string _Name;
        string _TaxID;
        string _Phone;
        string _CityStateZip;
        string _Address;
        string _Address1;
        string _Address2;
        string _Address3;
        string _Address4;
        int _SelectedIndex;

        private readonly Regex RegZip1 = new Regex(@"^\d{5}$"); //  [D5]
        private readonly Regex RegZip2 = new Regex(@"^\d{5}(\-\d{4})?$"); //  [D5-D4]
        private readonly Regex RegRawTaxID = new Regex(@"^\d{9}$"); //  [DDDDDDDDD]
        private readonly Regex RegExEidID = new Regex(@"^\d{2}-\d{7}$"); //  [DD-DDDDDDD]
        private readonly Regex RegExTaxID = new Regex(@"^\d{3}-\d{2}-\d{4}$"); //  [DDD-DD-DDDD]

        public QBVendorEntity()
        {
            _Id = 0;
            _Is1099 = false;
            _Name = string.Empty;
            _TaxID = string.Empty;
            _Phone = string.Empty;
            _Address = string.Empty;
            _Zip = string.Empty;
            _City = string.Empty;
            _State = string.Empty;
            _Address1 = " ";
            _Address2 = " ";
            _Address3 = " ";
            _Address4 = " ";
        }

        /// <summary>
        /// Gets or sets the unique identifier for each vendor
        /// </summary>
        public int Id
        {
            get
            {
                return this._Id;
            }

            set
            {
                this._Id = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the vendor is 1099 or non-1099
        /// </summary>
        public bool Is1099
        {
            get
            {
                return _Is1099;
            }

            set
            {
                _Is1099 = value;
                // Keeps SelectedIndex in step with the flag: 0 means 1099 and 1 means non-1099. It
                // writes the field directly, so it never calls back into the SelectedIndex setter
                // and the two setters cannot recurse into each other.
                _SelectedIndex = value ? 0 : 1;
            }
        }

        /// <summary>
        /// Gets or sets the vendor name
        /// </summary>
        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                _Name = value;
            }
        }

        /// <summary>
        /// Gets or sets the tax identification number
        /// </summary>
        public string TaxID
        {
            get
            {
                return _TaxID;
            }

            set
            {
                // Only a bare 9-digit value is reformatted. A value that already has hyphens, or
                // any other text, is stored unchanged and left for ValidateTaxID to reject.
                if (RegRawTaxID.Match(value).Success) //Check for 9 digits(without hyphens)
                {
                    // The hyphen goes after the second digit, the 99-9999999 layout. For example,
                    // 123456789 becomes 12-3456789.
                    value = ConvertStringToTaxID(value); // add hyphens
                }
                _TaxID = value;
            }
        }

        /// <summary>
        /// Gets or sets the phone number of the vendor
        /// </summary>
        public string Phone
        {
            get
            {
                return _Phone;
            }

            set
            {
                _Phone = value;
            }
        }

        /// <summary>
        /// Gets or sets the zip code of the vendor
        /// </summary>
        public string Zip
        {
            get
            {
                return _Zip;
            }

            set
            {
                _Zip = value;
                // The combined string is rebuilt here; the City and State setters call this
                // setter again so it follows them too.
                if (_City.Length == 0 && _State.Length == 0 && _Zip.Length == 0)
                {
                    _CityStateZip = " ";
                }
                else
                {
                    // Parts are joined with ", ", so a city of Austin, state TX and zip 78701 give
                    // "Austin, TX, 78701". Splitting that on ',' gives back the same three parts.
                    _CityStateZip = _City + ", " + _State + ", " + _Zip;
                }
            }
        }

        /// <summary>
        /// Gets or sets the city, state and zip as a single string
        /// </summary>
        public string CityStateZip
        {
            get
            {
                return _CityStateZip;
            }

            // Callers who set this property must use the exact form "City, ST, ZIP". Any other
            // number of commas stores the raw text but leaves City, State and Zip as they were.
            set
            {
                _CityStateZip = value;
                if (!string.IsNullOrEmpty(_CityStateZip))
                {
                    string[] tokens = _CityStateZip.Split(',');
                    if (tokens.Length == 3)
                    {
                        City = tokens[0];
                        State = tokens[1];
                        // Zip is set last on purpose, because its setter rebuilds _CityStateZip
                        // from the City and State just assigned.
                        Zip = tokens[2];

                        City = City.Trim();
                        State = State.Trim();
                        // The trimmed Zip is set after the trimmed City and State, so the final
                        // rebuilt CityStateZip holds the trimmed values.
                        Zip = Zip.Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the city of the vendor
        /// </summary>
        public string City
        {
            get
            {
                return _City;
            }

            set
            {
                _City  = value;
                Zip = _Zip;
            }
        }

        /// <summary>
        /// Gets or sets the state of the vendor
        /// </summary>
        public string State
        {
            get
            {
                return _State;
            }

            set
            {
                _State = value;
                Zip = _Zip;
            }
        }

        /// <summary>
        /// Gets or sets the complete address of the vendor
        /// </summary>
        public string Address
        {
            get
            {
                return _Address;
            }

            // Splits the address on commas into at most four lines. Empty pieces are skipped
            // without using up a slot, and any piece after the fourth is dropped. For example, "1
            // Main St,, Suite 2" gives Address1 "1 Main St" and Address2 "Suite 2".
            set
            {
                _Address = value;
                _Address = _Address.Trim();
                string fieldValue;
                if (!string.IsNullOrEmpty(_Address))
                {
                    int i = 0;
                    string[] tokens = _Address.Split(',');
                    // Lines are reset to a single space before filling, so an address with fewer
                    // parts does not keep lines left over from an earlier value. An empty or blank
                    // address skips this block and leaves the old lines untouched.
                    _Address1 = " ";
                    _Address2 = " ";
                    _Address3 = " "; 
                    _Address4 = " ";
                    foreach (string s in tokens)
                    {
                        fieldValue = s;
                        fieldValue = fieldValue.Trim();
                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            switch (i)
                            {
                                case 0:
                                    _Address1 = fieldValue;
                                    _Address1 = _Address1.Trim();
                                    break;
                                case 1:
                                    _Address2 = fieldValue;
                                    _Address2 = _Address2.Trim();
                                    break;
                                case 2:
                                    _Address3 = fieldValue;
                                    _Address3 = _Address3.Trim();
                                    break;
                                case 3:
                                    _Address4 = fieldValue;
                                    _Address4 = _Address4.Trim();
                                    break;
                                default:
                                    break;
                            }
                            i++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the vendor is 1099 type or not
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return _SelectedIndex;
            }

            set
            {
                _SelectedIndex = value;
                // Any index other than 1 maps to Is1099 true, so 0, 2 or -1 all count as 1099.
                // Is1099 then sets _SelectedIndex again, to 0 or 1.
                Is1099 = GetIs1099(value);
            }
        }

        /// <summary>
        /// Gets or sets the first line of the address
        /// </summary>
        public string Address1
        {
            // An empty line is returned as a single space rather than an empty string.
            get
            {
                if (_Address1.Length > 0)
                {
                    return _Address1;
                }
                else
                {
                    return " ";
                }
            }

            set
            {
                _Address1 = value;
            }
        }

        /// <summary>
        /// Gets or sets the second line of the address
        /// </summary>
        public string Address2
        {
            get
            {
                if (_Address2.Length > 0)
                {
                    return _Address2;
                }
                else
                {
                    return " ";
                }
            }

            set
            {
                _Address2 = value;
            }
        }

        /// <summary>
        /// Gets or sets the third line of the address
        /// </summary>
        public string Address3
        {
            get
            {
                if (_Address3.Length > 0)
                {
                    return _Address3;
                }
                else
                {
                    return " ";
                }
            }

            set
            {
                _Address3 = value;
            }
        }

        /// <summary>
        /// Gets or sets the fourth line of the address
        /// </summary>
        public string Address4
        {
            get
            {
                return _Address4;
            }

            // Setting Address4 rebuilds Address from the four lines, joined with ", ". Unused
            // lines hold " " and are skipped with their separators.
            set
            {
                _Address4 = value;
                _Address = string.IsNullOrWhiteSpace(_Address1) ? string.Empty : _Address1;
                if (!string.IsNullOrWhiteSpace(_Address2))
                {
                    if (_Address.Length > 0)
                        _Address += ", ";
                    _Address += _Address2;
                }
                if (!string.IsNullOrWhiteSpace(_Address3))
                {
                    if (_Address.Length > 0)
                        _Address += ", ";
                    _Address += _Address3;
                }
                if (!string.IsNullOrWhiteSpace(_Address4))
                {
                    if (_Address.Length > 0)
                        _Address += ", ";
                    _Address += _Address4;
                }
            }
        }

        /// <summary>
        /// Gets whether the vendor is a 1099 vendor or non-1099 vendor
        /// </summary>
        /// <param name="value">Identifies the vendor type</param>
        /// <returns> Returns true or false</returns>
        private bool GetIs1099(int value)
        {
            // Only index 1 means non-1099. Every other value, including out-of-range ones, is
            // treated as 1099.
            bool Is1099 = true;//if not specified, assume true
            if (value == 1)
            {
                Is1099 = false;
            }
            return Is1099;
        }

        /// <summary>
        /// Converts the tax id from a string to a specific format
        /// </summary>
        /// <param name="value">Tax ID of the vendor</param>
        /// <returns>Returns the Tax ID in the following format : 37-3737738</returns>
        public string ConvertStringToTaxID(string value)
        {
            string s = string.Empty;
            try
            {
                // Input of any length other than 9 returns an empty string, not the original
                // value.
                if (value.Length == 9)
                {
                    s = value.Substring(0, 2);
                    s += "-";
                    s += value.Substring(2, 7);
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("Exception in ConvertStringToTaxID" + ex.Message);
            }
            return s;
        }

        #region IDataErrorInfo Members

        string IDataErrorInfo.Error
        {
            // There is never an object-level error. Errors are reported only for individual
            // properties through the indexer.
            get { return null; }
        }

        string IDataErrorInfo.this[string propertyName]
        {
            get { return GetValidationError(propertyName); }
        }

        /// <summary>
        /// An array containing the list of validated propery names in the entity class
        /// </summary>
        static readonly String[] ValidatedProperties =  
        { 
            "Name" ,
            "TaxID",
            "Address",
            "CityStateZip"
        };

        /// <summary>
        /// Gets whether the entity is valid or not
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Reports valid as soon as no listed property has an error. A non-1099 vendor is
                // always valid, because GetValidationError skips all checks for it.
                foreach (string property in ValidatedProperties)
                {
                    if (GetValidationError(property) != null)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Validates the name of the vendor
        /// </summary>
        /// <returns>Returns the validation error</returns>
        private string ValidateName()
        {
            string error = null;
            // Each later check overwrites the error, so when several rules fail, the one checked
            // last is the message that is shown.
            if (string.IsNullOrEmpty(_Name))
            {
                error = "Please provide a valid vendor name";
            }

            // Uses the repository singleton, so getting the Instance property here may create the
            // repository. Names are compared exactly, so case matters.
            if (QB1099DataRepository.Instance.IsDuplicateVendorName(_Id,_Name))
            {
                error = "Vendor names cannot be duplicated";
            }
            // If the name is null, the earlier null check does not stop execution, and Length is
            // still read here.
            if (_Name.Length > 40)
            {
                error = "Vendor name cannot be more that 40 characters";
            }
            return error;
        }

        /// <summary>
        /// Validates the taxid of the vendor
        /// </summary>
        /// <returns>Returns the validation error</returns>
        private string ValidateTaxID()
        {
            string error = null;
            // Accepts only the hyphenated forms 999-99-9999 and 99-9999999. Bare digits pass only
            // because the TaxID setter has already reformatted them.
            if (!RegExTaxID.Match(_TaxID).Success && !RegExEidID.Match(_TaxID).Success)
            {
                error = "Tax IDs must have 9 digits with hyphens seperating them in one of these formats: 999-99-9999 or 99-9999999";
            }
            return error;
        }

        /// <summary>
        /// Validates the address of the vendor
        /// </summary>
        /// <returns>Returns the validation error</returns>
        private string ValidateAddress()
        {
            string error = null;
            if (string.IsNullOrEmpty(_Address))
            {
                error = "Enter a valid street address or box number. If the address requires two lines, separate the lines with a comma";
            }
            return error;
        }

        /// <summary>
        /// Validates the City, State and Zip of the vendor
        /// </summary>
        /// <returns>Returns the validation error</returns>
        private string ValidateStateCityZip()
        {
            string error = null;
            string strCityStateZip = "Enter City, State, ZIP with commas separating each part and valid state postal abbreviations, as follows: City, ST, 99999" ;

            // All checks run in turn and every failure sets the same message, so the order of the
            // checks does not change the result.
            if (string.IsNullOrEmpty(CityStateZip))
            {
                error = strCityStateZip;
            }

            if (CityStateZip != null && CityStateZip.Split(',').Length != 3)
            {
                error = strCityStateZip;
            }

            if (string.IsNullOrEmpty(_City))
            {
                error = strCityStateZip;
            }

            // Validation trims the stored Zip and State in place as a side effect.
            _Zip = _Zip.Trim();
            // RegZip2 already matches plain five-digit zips, so RegZip1 accepts nothing more.
            if (!RegZip1.Match(_Zip).Success && !RegZip2.Match(_Zip).Success)
            {
                error = strCityStateZip;
            }

            _State = _State.Trim();
            if (!IsStateValid(_State))
            {
                error = strCityStateZip;
            }

            return error;
        }
        /// <summary>
        /// Validate the state value
        /// </summary>
        /// <param name="value">value which is going to be validated</param>
        /// <returns>returns true if the supplied value of state is valid otherwise false</returns>
        private bool IsStateValid(string value)
        {
            // Accepts full state names or two-letter codes in any letter case. Surrounding spaces
            // are not removed here; the caller trims them first.
            value = value.ToUpper();
            if (value == "ALASKA" ||
            value == "ALABAMA" ||
            value == "ARKANSAS" ||
            value == "ARIZONA" ||
            value == "CALIFORNIA" ||
            value == "COLORADO" ||
            value == "CONNECTICUT" ||
            value == "WASHINGTON (D.C.)" ||
            value == "DELAWARE" ||
            value == "FLORIDA" ||
            value == "GEORGIA" ||
            value == "HAWAII" ||
            value == "IOWA" ||
            value == "IDAHO" ||
            value == "ILLINOIS" ||
            value == "INDIANA" ||
            value == "KANSAS" ||
            value == "KENTUCKY" ||
            value == "LOUISIANA" ||
            value == "MASSACHUSETTS" ||
            value == "MARYLAND" ||
            value == "MAINE" ||
            value == "MICHIGAN" ||
            value == "MINNESOTA" ||
            value == "MISSOURI" ||
            value == "MISSISSIPPI" ||
            value == "MONTANA" ||
            value == "NORTH CAROLINA" ||
            value == "NORTH DAKOTA" ||
            value == "NEBRASKA" ||
            value == "NEW HAMPSHIRE" ||
            value == "NEW JERSEY" ||
            value == "NEW MEXICO" ||
            value == "NEVADA" ||
            value == "NEW YORK" ||
            value == "OHIO" ||
            value == "OKLAHOMA" ||
            value == "OREGON" ||
            value == "PENNSYLVANIA" ||
            value == "PUERTO RICO" ||
            value == "RHODE ISLAND" ||
            value == "SOUTH CAROLINA" ||
            value == "SOUTH DAKOTA" ||
            value == "TENNESSEE" ||
            value == "TEXAS" ||
            value == "UTAH" ||
            value == "VIRGINIA" ||
            value == "VERMONT" ||
            value == "WASHINGTON (STATE)" ||
            value == "WASHINGTON" ||
            value == "WISCONSIN" ||
            value == "WEST VIRGINIA" ||
            value == "WYOMING" ||
            value == "AK" ||
            value == "AL" ||
            value == "AR" ||
            value == "AZ" ||
            value == "CA" ||
            value == "CO" ||
            value == "CT" ||
            value == "DC" ||
            value == "DE" ||
            value == "FL" ||
            value == "GA" ||
            value == "HI" ||
            value == "IA" ||
            value == "ID" ||
            value == "IL" ||
            value == "IN" ||
            value == "KS" ||
            value == "KY" ||
            value == "LA" ||
            value == "MA" ||
            value == "MD" ||
            value == "ME" ||
            value == "MI" ||
            value == "MN" ||
            value == "MO" ||
            value == "MS" ||
            value == "MT" ||
            value == "NC" ||
            value == "ND" ||
            value == "NE" ||
            value == "NH" ||
            value == "NJ" ||
            value == "NM" ||
            value == "NV" ||
            value == "NY" ||
            value == "OH" ||
            value == "OK" ||
            value == "OR" ||
            value == "PA" ||
            value == "PR" ||
            value == "RI" ||
            value == "SC" ||
            value == "SD" ||
            value == "TN" ||
            value == "TX" ||
            value == "UT" ||
            value == "VA" ||
            value == "VT" ||
            value == "WA" ||
            value == "WI" ||
            value == "WV" ||
            value == "WY")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the validation error
        /// </summary>
        /// <param name="propertyName">Name of the property for which the validation should be performed</param>
        /// <returns>Returns the validation error</returns>
        string GetValidationError(string propertyName)
        {
            // Property names outside the validated list always report no error.
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            // Non-1099 vendors skip all validation, so their fields may hold any value.
            if (!_Is1099)
                return null;

            string error = null;

            switch (propertyName)
            {
                case "Name":
                    error = ValidateName();
                    break;

                case "TaxID":
                    error = ValidateTaxID();
                    break;

                case "Address":
                    error = ValidateAddress();
                    break;

                case "CityStateZip":
                    error = ValidateStateCityZip();
                    break;

                default:
                    break;
            }

            return error;
        }
        #endregion
    }
}
