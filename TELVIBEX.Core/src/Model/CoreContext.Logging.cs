using System;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Core
{
    /// <summary>
    /// The production log: settings read once from the local settings, and the service that
    /// writes the records.
    /// </summary>
    public partial class CoreContext
    {
        private const string ProductionLogSettingsKey = "ProductionLogSettings";
        private ProductionLogService _ProductionLog;

        /// <summary>
        /// The production log settings. The first read loads them and starts the log service;
        /// a broken setup throws here.
        /// </summary>
        public ProductionLogSettings ProductionLoggingSettings
        {
            get
            {
                EnsureProductionLog();
                return _ProductionLog.Settings;
            }
        }

        public ProductionLogStatus ProductionLoggingStatus => _ProductionLog?.Status;

        /// <summary>
        /// Why the stored production log settings could not be loaded, or null.
        /// </summary>
        public string ProductionLogLoadError { get; private set; }

        public void ApplyProductionLoggingSettings(ProductionLogSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            settings.Validate();
            SaveLocalSettings(ProductionLogSettingsKey, settings);
            if (_ProductionLog == null)
                _ProductionLog = new ProductionLogService(settings);
            else
                _ProductionLog.Configure(settings);
            ProductionLogLoadError = null;
            RaisePropertyChanged(nameof(ProductionLoggingSettings));
        }

        /// <summary>
        /// Records one production event; false when logging is unavailable or the record was not
        /// accepted. Never throws.
        /// </summary>
        public bool TryRecordProductionLog(ProductionLogRecord record)
        {
            try
            {
                EnsureProductionLog();
                return _ProductionLog.Record(record);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void EnsureProductionLog()
        {
            if (_ProductionLog != null)
                return;
            ProductionLogSettings settings;
            try
            {
                settings = LoadLocalSettings<ProductionLogSettings>(ProductionLogSettingsKey) ?? new ProductionLogSettings();
            }
            catch (Exception exception)
            {
                ProductionLogLoadError = exception.Message;
                throw;
            }
            _ProductionLog = new ProductionLogService(settings);
        }
    }
}
