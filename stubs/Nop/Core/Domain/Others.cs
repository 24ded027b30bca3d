// Stand-in for nopCommerce (Nop.Core.Domain.*): stores, catalog, directory, localization, messages, news,
// logging, GDPR, security, CMS and schedule task entities and settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain
{
    public partial class StoreInformationSettings : ISettings
    {
        public bool DisplayEuCookieLawWarning { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public partial class Store : BaseEntity
    {
        public string Name { get; set; }

        /// <summary>Store URL, e.g. "https://shop.example/"</summary>
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public partial class Product : BaseEntity
    {
        /// <summary>
        /// Holds only the name, SKU and deleted flag, while nopCommerce's Product has many more
        /// fields, such as prices and stock quantities.
        /// </summary>
        public string Name { get; set; }
        public string Sku { get; set; }
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public partial class Country : BaseEntity
    {
        public string Name { get; set; }
    }

    public partial class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
    }

    public partial class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }

        /// <summary>Rate against the primary store currency</summary>
        public decimal Rate { get; set; }

        /// <summary>Culture used to format amounts, e.g. "en-US"</summary>
        public string DisplayLocale { get; set; }
    }

    public partial class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public partial class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
    }

    public partial class LocalizationSettings : ISettings
    {
        public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public partial class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public partial class EmailAccountSettings : ISettings
    {
        public int DefaultEmailAccountId { get; set; }
    }
}

namespace Nop.Core.Domain.News
{
    public partial class NewsLetterSubscription : BaseEntity
    {
        public string Email { get; set; }
        public bool Active { get; set; }
        public int StoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }
}

namespace Nop.Core.Domain.Gdpr
{
    /// <summary>Published when a customer's data has been permanently deleted</summary>
    public partial class CustomerPermanentlyDeleted
    {
        public CustomerPermanentlyDeleted(int customerId, string email)
        {
            CustomerId = customerId;
            Email = email;
        }

        public int CustomerId { get; }
        public string Email { get; }
    }
}

namespace Nop.Core.Domain.Security
{
    public partial class CaptchaSettings : ISettings
    {
        public bool Enabled { get; set; }
        public bool ShowOnContactUsPage { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public partial class WidgetSettings : ISettings
    {
        /// <summary>System names of the active widget plugins</summary>
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public partial class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }

        /// <summary>Run period in seconds</summary>
        public int Seconds { get; set; }

        /// <summary>Type name of the class that runs the task</summary>
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}
