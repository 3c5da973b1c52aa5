/*
 * Serves the cloud configuration contract over WCF from one shared instance and reads everything
 * through the global reference service, which is resolved lazily on first use. The data source
 * calls list the global reference objects tagged as data sources, either counted whole or paged,
 * and the paged call keeps only those whose Status reads zero. Both setters end in
 * SetCloudConfigEnabled, which fetches the CloudConfiguration object and switches its Enabled
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Core.Api.DataSource;
using Core.Api.GlobalReference;
using Core.Api.Service;
using Core.Api.Utilities;
using log4net;
using Valvilio.IXExtension.CloudConfigurationContract;
using Valvilio.IXExtension.CloudConfigurationCF;
using Valvilio.IXExtension.ServicesCF;

namespace Valvilio.IXExtension.CloudConfigurationIde
{
    /// <summary>
    /// In single instance mode one object handles every call, so m_cloudSettings is shared and each
    /// setter call overwrites it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal sealed class WcfCloudConfigurationService : ICloudConfigurationService
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(WcfCloudConfigurationService));
        private ICloudSettingsStorage m_cloudSettings;
        private readonly Core.Api.Utilities.ILazy<IGlobalReferenceService> m_globalReferenceServiceLazy;

        /// <summary>
        /// The parameterless form takes the lazy handle from ServiceContainerCF, and the service
        /// itself is not looked up until a method reads Value.
        /// </summary>
        public WcfCloudConfigurationService()
            : this(ServiceContainerCF.GetServiceLazy<IGlobalReferenceService>())
        {
        }

        public WcfCloudConfigurationService(Core.Api.Utilities.ILazy<IGlobalReferenceService> globalReferenceServiceLazy)
        {
            if (globalReferenceServiceLazy == null)
                throw new ArgumentNullException("globalReferenceServiceLazy");

            m_globalReferenceServiceLazy = globalReferenceServiceLazy;
        }

        public int GetNumberOfDataSources()
        {
            // Counts the entries that GetDataSources pages over, before it drops non-zero status,
            // so a caller that sizes its batches from this count asks for every page.
            var globalReferenceService = m_globalReferenceServiceLazy.Value;

            IDataSourceValue[] values = globalReferenceService.GetObjects<IDataSourceValue>(Tags.AllDataSources, true);
            return values.Length;
        }

        public DataSourceDto[] GetDataSources(int pageNo, int resultsPerPage)
        {
            try
            {
                IGlobalReferenceService globalReferenceService = m_globalReferenceServiceLazy.Value;

                // Paging happens before the status filter, so a page can hold fewer than
                // resultsPerPage items. With pageNo 2 and resultsPerPage 10, entries 20 to 29 are
                // taken and only the zero-status ones among them are returned. A negative skip
                // count takes from the start.
                IDataSourceValue[] dataSourceValues = globalReferenceService.GetObjects<IDataSourceValue>(Tags.AllDataSources, true).Skip(pageNo * resultsPerPage).Take(resultsPerPage).ToArray();
                var dataSources = new List<DataSourceDto>();
                foreach (var dataSourceValue in dataSourceValues)
                {
                    // Status is found by name through reflection on the runtime type, so any type
                    // with a public property of that name qualifies, and a type without one is
                    // left out.
                    var statusProperty = dataSourceValue.GetType().GetProperties().SingleOrDefault(p => p.Name == "Status");

                    try
                    {
                        // A null status becomes -1 and is excluded; a value Convert cannot turn
                        // into an int throws, and the empty catch just drops that entry.
                        if (statusProperty != null && Convert.ToInt32(statusProperty.GetValue(dataSourceValue) ?? -1) == 0)
                        {
                            dataSources.Add(new DataSourceDto(dataSourceValue.Name, dataSourceValue.DataType.Name));
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
                return dataSources.ToArray();
            }
            catch (Exception e)
            {
                logger.Error("Exception in GetGlobalTags", e);
                // Rethrowing after logging lets the failure reach the WCF caller instead of
                // returning an empty page.
                throw;
            }
        }

        public void SetCloudTagsTelemetryEnabled(bool enabled)
        {
            SetCloudConfigEnabled(enabled);
        }

        public void SetCloudConfiguration(CloudConfigurationDto config)
        {
            ValidateConfig(config);

            // An empty NamespaceId switches the configuration off and any other id switches it on;
            // no other field of the DTO is read here.
            SetCloudConfigEnabled(config.NamespaceId != Guid.Empty);
        }

        private void ValidateConfig(CloudConfigurationDto config)
        {
            if (config == null)
                throw new ArgumentNullException("config");
        }

        private void SetCloudConfigEnabled(bool enabled)
        {
            // The object is fetched again on every call rather than reused, so whatever
            // CloudConfiguration the table currently holds is the one updated.
            m_cloudSettings = m_globalReferenceServiceLazy.Value.GetObject<CloudConfiguration>(Tags.CloudConfiguration);
            
            if (m_cloudSettings == null)
            {
                logger.Error("CloudConfiguration not in lobal reference table");
                throw new InvalidOperationException("CloudConfiguration not in lobal reference table");
            }

            try
            {
                // Exceptions from the Enabled setter are logged and rethrown unchanged.
                m_cloudSettings.Enabled = enabled;
            }
            catch (Exception ex)
            {
                logger.Error("Exception in SetCloudConfigEnabled", ex);
                throw;
            }
        }
    }
}
