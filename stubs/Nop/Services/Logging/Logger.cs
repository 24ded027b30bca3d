// Stand-in for nopCommerce (Nop.Services.Logging): the system log, kept as Log rows in memory.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Core.Domain.Logging
{
    /// <summary>One system log entry</summary>
    public partial class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public string IpAddress { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public LogLevel LogLevel
        {
            get => (LogLevel)LogLevelId;
            set => LogLevelId = (int)value;
        }
    }
}

namespace Nop.Services.Logging
{
    public partial interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public partial class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;
        private readonly IWebHelper _webHelper;

        public DefaultLogger(IRepository<Log> logRepository, IWebHelper webHelper)
        {
            _logRepository = logRepository;
            _webHelper = webHelper;
        }

        public virtual async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            // The stub keeps no page or referrer URL and logs every message; nopCommerce also
            // stores those two URLs and skips messages that contain a word from the ignore list in
            // its common settings.
            var log = new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                IpAddress = _webHelper.GetCurrentIpAddress(),
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _logRepository.InsertAsync(log, false);

            return log;
        }

        public virtual async Task WarningAsync(string message, Exception exception = null, Customer customer = null)
            => await InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public virtual async Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
            => await InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}
