/*
 * Holds the module settings. Initialize stores the caller's InitParams and picks the
 * critical-exception resolver, after which most public properties read straight from those
 * parameters. The display and behaviour switches come from Configuration.Defaults.Instance.Common
 * and do not depend on initialization. UseDefaultCredentials, ServerName, Username,
 * SecurePassword, AisType and AisUrl dereference the stored parameters directly, so before
 * Initialize or after UnInitialize they throw NullReferenceException.
 */
using System;
using System.Reflection;
using System.Security;
using VALVIVEX.Tools;
using VALVIVEX.Tools.Helpers;
using ERepository.ErrorHandling;
using ERepository.Configuration;

namespace ERepository
{
    public class ModuleSettings
    {
        private InitParams _initParams;
        private ICriticalExceptionResolver _criticalExceptionResolver;
        /// <summary>
        /// Uses the caller's resolver if one is given, otherwise builds one from the user and
        /// product fields. The parameters are stored last, so if building the resolver throws,
        /// IsInitialized stays false.
        /// </summary>
        internal void Initialize(InitParams initParams)
        {
            if(initParams == null)
                throw new ArgumentNullException("initParams");
            if (initParams.CriticalExceptionResolver != null)
                CriticalExceptionResolver = initParams.CriticalExceptionResolver;
            else
                CriticalExceptionResolver = new ERepositoryCriticalExceptionResolver()
                {
                    UserName = initParams.EmployeeName,
                    UserEmail = initParams.EmployeeEmail,
                    UserHcpCode = initParams.HcpCode,
                    UserLicenceSerialNumber = initParams.LicenceSerial,
                    BuildTime = PEHelper.GetBuildTimeUtcFromPEHeader(Assembly.GetExecutingAssembly()),
                    ProductName = initParams.ProductName,
                    ProductVersion = initParams.ProductVersion
                };

            _initParams = initParams;
        }

        internal bool IsInitialized { get { return _initParams != null; } }

        /// <summary>
        /// Clears only the parameters; the resolver chosen by Initialize stays in place.
        /// </summary>
        internal void UnInitialize()
        {
            _initParams = null;
        }

        internal ICriticalExceptionResolver CriticalExceptionResolver
        {
            get
            {
                // Created lazily when nothing was set, so a resolver is available before
                // Initialize, carrying only the build time and no user or product details.
                if (_criticalExceptionResolver == null)
                    _criticalExceptionResolver = new ERepositoryCriticalExceptionResolver()
                    {
                        BuildTime = PEHelper.GetBuildTimeUtcFromPEHeader(Assembly.GetExecutingAssembly())
                    };
                return _criticalExceptionResolver;
            }
            private set { _criticalExceptionResolver = value; }
        }

        public bool UseDefaultCredentials { get { return this._initParams.UseDefaultCredentials; } }
        public string ServerName { get { return this._initParams.ServerName; } }

        public string Username { get { return this._initParams.Username; } }
        internal SecureString SecurePassword { get { return this._initParams.SecurePassword; } }
        
        public string AisType { get { return this._initParams.AisType; } }
        public string AisUrl { get { return this._initParams.AisUrl; } }

        internal int FormScalingFactor
        {
            // Falls back to 100 when not initialized; DefaultHelpUrl below likewise yields null
            // instead of throwing.
            get { return (_initParams != null) ? _initParams.FormScalingFactor : 100; }
        }
        internal string DefaultHelpUrl { get { return this._initParams?.DefaultHelpUrl; } }

        internal bool BypassServerCertificateValidation
        {
            get { return Configuration.Defaults.Instance.Common.BypassServerCertificateValidation; }
        }

        internal bool AutoShowExceptions
        {
            get { return Configuration.Defaults.Instance.Common.AutoShowExceptions; }
        }

        internal bool EnableVisualStyles
        {
            get { return Configuration.Defaults.Instance.Common.EnableVisualStyles; }
        }

        internal bool UseCompatibleTextRendering
        {
            get { return Configuration.Defaults.Instance.Common.UseCompatibleTextRendering; }
        }

        internal bool ParallelMissingThumbnailCreation
        {
            get { return Configuration.Defaults.Instance.Common.ParallelMissingThumbnailCreation; }
        }
    }

}
