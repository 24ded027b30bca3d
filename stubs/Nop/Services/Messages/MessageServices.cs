// Stand-in for nopCommerce (Nop.Services.Messages): e-mail accounts, newsletter subscriptions and the e-mails
// queued for customers (QueuedEmail rows; nothing is sent).
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Core.Domain.Messages
{
    /// <summary>An e-mail waiting to be sent</summary>
    public partial class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public int EmailAccountId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Services.Messages
{
    public partial interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
    }

    public partial class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
        {
            _emailAccountRepository = emailAccountRepository;
        }

        public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);
    }

    public partial interface INewsLetterSubscriptionService
    {
        Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int? storeId = null, bool? isActive = null);
    }

    public partial class NewsLetterSubscriptionService : INewsLetterSubscriptionService
    {
        private readonly IRepository<NewsLetterSubscription> _subscriptionRepository;

        public NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository)
        {
            _subscriptionRepository = subscriptionRepository;
        }

        public virtual Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int? storeId = null, bool? isActive = null)
        {
            IList<NewsLetterSubscription> subscriptions = string.IsNullOrWhiteSpace(email) ? new List<NewsLetterSubscription>()
                : _subscriptionRepository.Table.Where(subscription => string.Equals(subscription.Email, email.Trim(), StringComparison.InvariantCultureIgnoreCase)
                    && (!storeId.HasValue || storeId.Value == 0 || subscription.StoreId == storeId.Value)
                    && (!isActive.HasValue || subscription.Active == isActive.Value)).ToList();
            return Task.FromResult(subscriptions);
        }
    }

    public partial interface IWorkflowMessageService
    {
        /// <summary>Queues the order receipt to the order's billing e-mail; ids of the queued e-mails (none without an address)</summary>
        Task<IList<int>> SendOrderPlacedCustomerNotificationAsync(Order order, int languageId, string attachmentFilePath = null, string attachmentFileName = null);
    }

    public partial class WorkflowMessageService : IWorkflowMessageService
    {
        private readonly EmailAccountSettings _emailAccountSettings;
        private readonly IAddressService _addressService;
        private readonly IEmailAccountService _emailAccountService;
        private readonly IRepository<QueuedEmail> _queuedEmailRepository;
        private readonly IStoreService _storeService;

        public WorkflowMessageService(EmailAccountSettings emailAccountSettings,
            IAddressService addressService,
            IEmailAccountService emailAccountService,
            IRepository<QueuedEmail> queuedEmailRepository,
            IStoreService storeService)
        {
            _emailAccountSettings = emailAccountSettings;
            _addressService = addressService;
            _emailAccountService = emailAccountService;
            _queuedEmailRepository = queuedEmailRepository;
            _storeService = storeService;
        }

        public virtual async Task<IList<int>> SendOrderPlacedCustomerNotificationAsync(Order order, int languageId, string attachmentFilePath = null, string attachmentFileName = null)
        {
            ArgumentNullException.ThrowIfNull(order);
            var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            if (string.IsNullOrWhiteSpace(address?.Email))
                return new List<int>();

            var store = await _storeService.GetStoreByIdAsync(order.StoreId) ?? (await _storeService.GetAllStoresAsync()).FirstOrDefault();
            var account = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);
            // The stub ignores languageId and both attachment arguments and writes a fixed subject
            // and body; nopCommerce renders the active order-placed customer message template with
            // its tokens in that language, keeps the attachment on the queued e-mail, and queues
            // nothing when no active template exists.
            var email = new QueuedEmail
            {
                From = account?.Email ?? string.Empty,
                FromName = account?.DisplayName ?? store?.Name ?? string.Empty,
                To = address.Email.Trim(),
                ToName = $"{address.FirstName} {address.LastName}".Trim(),
                Subject = $"{store?.Name}. Order receipt #{order.CustomOrderNumber}".Trim(),
                Body = $"<p>Thank you for your order #{order.CustomOrderNumber} placed on {order.CreatedOnUtc:yyyy-MM-dd}. Order total: {order.OrderTotal:0.00} {order.CustomerCurrencyCode}.</p>",
                EmailAccountId = account?.Id ?? 0,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _queuedEmailRepository.InsertAsync(email);

            return new List<int> { email.Id };
        }
    }
}
