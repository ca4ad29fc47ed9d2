using System;
using SetUp.Utils;
using ManagedCommon.Utils.Tracing;

namespace SetUp.Windows
{
   /// <summary>
    /// Class having all checks inten
    /// </summary>

    public class IPPVisibilityManager : IIPPVisibilityManagerInterface
    {   

        
        protected bool _bIPPReady = false;
        protected bool _bINIReady = false;
        /// <summary>
        /// Starts true, unlike the other flags, so an unchecked SKU does not block
        /// IsReadyToShowIPP.
        /// </summary>
        protected bool _bskuReady = true;
        protected bool _bCountryReady = false;
        protected bool _bIsNotSampleCompanyFile =false;
        protected bool _bIsSingleSeat = false;
        protected bool _bIsESISupportedFromConfigFile = true;

        private ProxyToQB m_ProxyToQB;

        /// <summary>
        /// Initialize a ECOSystem Visibiltiy Manager object , which
        /// will do internally all checks related to Window visibility
        /// </summary>

        public IPPVisibilityManager()
        {
            m_ProxyToQB = new ProxyToQB();
        }
        public bool DoSystemCheck()
        {
            TraceMessage.Info("DoSystemCheck called");
            
            // Checks short-circuit in this order; later flags keep their initial values when an
            // earlier check fails, and only the first failure sets the last error.
            return (DoCountryCheck()&& DoINICheck() && DoSKUCheck() &&DoSingleSeatCheck() && DoConfigCheck());
        }

        private bool DoConfigCheck()
        {
            _bIsESISupportedFromConfigFile = EcoSystemConfiguration.QBEcoSystemConfiguration.Instance().EcoSystemEnableInESI;
            TraceMessage.Info("DoConfigCheck :" + _bIsESISupportedFromConfigFile.ToString());
            if(!_bIsESISupportedFromConfigFile)
            {
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.DisabledFromConfig);
            }
              return _bIsESISupportedFromConfigFile;
        }
        /// <summary>
        /// Do INI check through Configurator
        /// </summary>
        /// <returns></returns>

        private bool DoINICheck()
        {
            _bINIReady = m_ProxyToQB.CanShowIPPWindow();
            TraceMessage.Info("DoINICheck" + _bINIReady.ToString());
            if (!_bINIReady)
            {
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.ININotReady);
            }

            return _bINIReady;
        }

        private bool DoSKUCheck()
        {
            _bskuReady = ProxyToQB.IsSupportedSKUForEcosysytem();
            TraceMessage.Info("DoSKUCheck" + _bskuReady.ToString());
            if (!_bskuReady)
            {
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.SkuNotsupported);
            }
            return _bskuReady;

        }
        /// <summary>
        /// This api does a IPP Ping. It depends on the IPP url so we should
        /// set IPP ulr befor using this api
        /// </summary>
        /// <returns></returns>

        public virtual bool DoIPPCheck()
        {
            try
            {
                // Reset before the ping so an exception leaves it false through the catch, not a
                // stale value.
                _bIPPReady = true;
                SetUp.IPPAPIs.IPPOperationMgr ippUserMgr = SetUp.IPPAPIs.IPPOperationMgr.IPPinstance;

                _bIPPReady = ippUserMgr.PingIPPHealth();
                if (!_bIPPReady)
                {
                    IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.IPPNotReady);
                }


            }
            catch (Exception ex)
            {
                _bIPPReady = false;
                TraceMessage.Error("error occured in PingIPPHealth event" + ex.ToString());
            }

            return _bIPPReady;


        }

        /// <summary>
        /// Check if its a single license version of Fenrivex
        /// It returns if its a single license
        /// </summary>
        /// <returns></returns>
        public virtual bool DoSingleSeatCheck()
        {
            _bIsSingleSeat = ProxyToQB.IsSingleLicense();
            TraceMessage.Info("DoSingleSeatCheck :" + _bIsSingleSeat.ToString());
            if(!_bIsSingleSeat)
            {
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.NotSingleLicence);
            }
            return _bIsSingleSeat;
        }

        /// <summary>
        /// This method internally checks all other checks like
        /// INI,Sku,IPP so its only function to use
        /// </summary>
        /// <returns></returns>
        public virtual bool IsReadyToShowIPP()
        {
            // Reads cached flags only; DoSystemCheck must run first or the initial values decide
            // the result.
            return (_bCountryReady&&_bINIReady && _bskuReady && _bIsSingleSeat && _bIsESISupportedFromConfigFile);
        }

        /// <summary>
        /// Checks whether the company file is a sample one
        /// </summary>
        /// <returns></returns>
        public virtual bool IsNotSampleCompanyFile()
        {
            // Stored negated so true means the feature may be shown for this file.
            _bIsNotSampleCompanyFile = !ProxyToQB.IsSampleCompanyFile();
            if (!_bIsNotSampleCompanyFile)
            {
                TraceMessage.Error("It is a Sample company file ");
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.SampleCompanyFileNotSupported);
            }
            return _bIsNotSampleCompanyFile;
        }

        public static Boolean IsIAMMandatory()
        {
            // Same as IsIAMMandatory2 with the added requirement that the user is an
            // administrator.
            return (ProxyToQB.IsAdminUser() && ProxyToQB.IsSupportedSKUForEcosysytem() && ProxyToQB.IsSingleLicense());
        }


        public static Boolean IsIAMMandatory2()
        {
            return (ProxyToQB.IsSupportedSKUForEcosysytem() && ProxyToQB.IsSingleLicense());
        }

        public bool DoCountryCheck()
        {
            ManagedCommon.Utils.ProxyToQb proxyToQB = new ManagedCommon.Utils.ProxyToQb();
            // Canada and UK country settings are excluded.
            _bCountryReady = !proxyToQB.IsCountryCAUK();
            TraceMessage.Info("DoCountryCheck" + _bCountryReady.ToString());
            if (!_bCountryReady)
            {
                IPPVisibilityManagerErrCodes.SetLastError(IPPVisibilityManagerErrCodes.ErrorId.CountryNotReady);
            }
            return _bCountryReady;
        }



    }
    /// <summary>
    /// Everything is catched there 
    /// </summary>
    public class IPPVisibilityManagerCatchAll : IPPVisibilityManager
    {
        public override bool IsReadyToShowIPP()
        {
            // The system-check gates and the sample-file check count here; a warning shows the last
            // error, which may come from an earlier failed check.
            bool bIsReady = (base.IsReadyToShowIPP() && IsNotSampleCompanyFile());
            // Throw a messae box to inform the user that is not a supported feature.
            if (!bIsReady)
            {
                TraceMessage.Error("IPPVisibilityManagerCatchAll IsReadyToShowIPP");
                ESIUtility.ShowWarningMessage(IPPVisibilityManagerErrCodes.GetLastError());
            }
            return bIsReady;
        }
    }

    public class IPPVisibilityManagerUpgrade : IPPVisibilityManager
    {
        public override bool IsReadyToShowIPP()
        {
            // The upgrade path adds a configuration switch and shows no message on failure.
            bool isSupported = ((EcoSystemConfiguration.QBEcoSystemConfiguration.Instance().EcoSystemEnableInUpgrade) && _bCountryReady && 
                                _bINIReady && _bskuReady && _bIsSingleSeat && IsNotSampleCompanyFile());
            return isSupported;
        }

    }

    /// <summary>
    /// Factory for instantiating the right thing depending on the context.
    /// And use the IIPPVisibility manager api to perform all check 
    /// IsReadyForShowIPP can be called to all aggrregated check result
    /// </summary>
    /// 

    public class IPPVisibilityMgrFactory
    {
        private IPPVisibilityMgrFactory() { }

        public static IIPPVisibilityManagerInterface Instance(bool upgrade)
        {
            if (upgrade)
            {
                TraceMessage.Info("IPPVisibilityManagerUpgrade called");
                return new IPPVisibilityManagerUpgrade();
            }
            else
            {
                TraceMessage.Info("IPPVisibilityManagerCatchAll called");
                return new IPPVisibilityManagerCatchAll();
            }
        }
    }
}
