/*
 * Declares a WCF service contract for reading data sources in batches and for turning cloud tags
 * telemetry on or off.
 */
using System;
using System.ServiceModel;

namespace Valvilio.IXExtension.CloudConfigurationContract
{
    [ServiceContract]
    public interface ICloudConfigurationService
    {
        [OperationContract]
        DataSourceDto[] GetDataSources(int batchNumber, int batchSize);

        /// <summary>
        /// Together with the batch size, this total tells a caller how many batches to request.
        /// </summary>
        [OperationContract]
        int GetNumberOfDataSources();

        [OperationContract]
        void SetCloudTagsTelemetryEnabled(bool isEnabled);

        /// <summary>
        /// This is still part of the contract, but calling it gives a compiler warning that points
        /// to SetCloudTagsTelemetryEnabled.
        /// </summary>
        [OperationContract]
        [Obsolete("Use SetCloudTagsTelemetryEnabled instead")]
        void SetCloudConfiguration(CloudConfigurationDto cloudConfiguration);
    }
}
