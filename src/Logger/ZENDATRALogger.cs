using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Tax.StripeTax.Logger
{
    /// <summary>
    /// Represents the plugin's debug log file in the host's App_Data folder
    /// </summary>
    public class ZENDATRALogger
    {
        #region Fields

        protected static readonly SemaphoreSlim _locker = new(1, 1);

        protected readonly INopFileProvider _fileProvider;

        #endregion

        #region Ctor

        public ZENDATRALogger(INopFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        #endregion

        #region Utilities

        protected string FilePath => _fileProvider.MapPath($"~/App_Data/{GetFileName()}");

        #endregion

        #region Methods

        /// <summary>
        /// Gets the name of the log file (also the name of the download)
        /// </summary>
        public string GetFileName()
        {
            return $"{StripeTaxProDefaults.SystemName}.log";
        }

        /// <summary>
        /// Append a timestamped entry to the log file
        /// </summary>
        /// <param name="message">Message</param>
        public async Task LogMessageAsync(string message)
        {
            await _locker.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                await File.AppendAllTextAsync(FilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}", Encoding.UTF8);
            }
            finally
            {
                _locker.Release();
            }
        }

        /// <summary>
        /// Read the log file
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the file's bytes, or null when there is no file
        /// </returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            return File.Exists(FilePath) ? await File.ReadAllBytesAsync(FilePath) : null;
        }

        /// <summary>
        /// Empty the log file
        /// </summary>
        public void ClearLogFile()
        {
            _locker.Wait();
            try
            {
                if (File.Exists(FilePath))
                    File.WriteAllText(FilePath, string.Empty);
            }
            finally
            {
                _locker.Release();
            }
        }

        #endregion
    }
}
