// Stand-in for nopCommerce (Nop.Services.Localization): languages and locale string resources, in memory.
// Resources are stored per language; a language without its own value uses the one stored for language 0.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Core.Domain.Localization
{
    /// <summary>One text resource of a language</summary>
    public partial class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Services.Localization
{
    public partial interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public partial class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        public virtual Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            // This stub ignores storeId and orders languages by Id only; nopCommerce keeps only
            // the languages mapped to the store when storeId is above zero and sorts by
            // DisplayOrder, then Id.
            IList<Language> languages = _languageRepository.Table.Where(language => showHidden || language.Published).OrderBy(language => language.Id).ToList();
            return Task.FromResult(languages);
        }

        public virtual Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);
    }

    public partial interface ILocalizationService
    {
        /// <summary>Text of the resource in the working language; the key itself when it is missing</summary>
        Task<string> GetResourceAsync(string resourceKey);
        /// <summary>Resource "Enums.{enum type full name}.{member}", else the member's name</summary>
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity;
        /// <summary>Resource "Plugins.FriendlyName.{system name}", else the descriptor's friendly name</summary>
        Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, bool returnDefaultValue = true) where TPlugin : IPlugin;
        /// <summary>Adds or updates the resources for the language, or for every language when null</summary>
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    public partial class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(ILanguageService languageService,
            IRepository<LocaleStringResource> resourceRepository,
            IWorkContext workContext)
        {
            _languageService = languageService;
            _resourceRepository = resourceRepository;
            _workContext = workContext;
        }

        #region Utilities

        /// <summary>The current customer's language when published, else the first published language, else 0</summary>
        protected virtual async Task<int> GetWorkingLanguageIdAsync()
        {
            var languages = await _languageService.GetAllLanguagesAsync();
            var customer = await _workContext.GetCurrentCustomerAsync();

            return languages.FirstOrDefault(language => language.Id == customer?.LanguageId)?.Id ?? languages.FirstOrDefault()?.Id ?? 0;
        }

        protected virtual async Task<IList<int>> GetTargetLanguageIdsAsync(int? languageId)
        {
            if (languageId.HasValue)
                return new[] { languageId.Value };

            var ids = (await _languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).ToList();
            return ids.Any() ? ids : new List<int> { 0 };
        }

        protected virtual string FindValue(string resourceKey, int languageId)
        {
            var name = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            // Falling back to language 0 is this stub's own rule; nopCommerce looks up a resource
            // only in the requested language.
            var resources = _resourceRepository.Table.Where(resource => resource.ResourceName == name && (resource.LanguageId == languageId || resource.LanguageId == 0)).ToList();

            return (resources.FirstOrDefault(resource => resource.LanguageId == languageId) ?? resources.FirstOrDefault())?.ResourceValue;
        }

        #endregion

        #region Methods

        public virtual async Task<string> GetResourceAsync(string resourceKey)
            => await GetResourceAsync(resourceKey, await GetWorkingLanguageIdAsync());

        public virtual Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = null)
            => Task.FromResult(FindValue(resourceKey, languageId) ?? (string.IsNullOrEmpty(defaultValue) ? resourceKey : defaultValue));

        public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
            return FindValue(key, languageId ?? await GetWorkingLanguageIdAsync()) ?? enumValue.ToString();
        }

        public virtual Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            // This stub never reads localized property values and ignores languageId and
            // ensureTwoPublishedLanguages: it gives the entity's own value, or the type's default
            // when returnDefaultValue is false, where nopCommerce first looks for the value stored
            // for the language.
            return Task.FromResult(returnDefaultValue ? keySelector.Compile()(entity) : default);
        }

        public virtual Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, bool returnDefaultValue = true) where TPlugin : IPlugin
        {
            var descriptor = plugin?.PluginDescriptor;
            // A null plugin or descriptor gives null in this stub; nopCommerce throws
            // ArgumentNullException.
            if (descriptor is null)
                return Task.FromResult<string>(null);

            var value = FindValue($"Plugins.FriendlyName.{descriptor.SystemName}", languageId);
            return Task.FromResult(!string.IsNullOrEmpty(value) ? value : returnDefaultValue ? descriptor.FriendlyName : null);
        }

        public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var id in await GetTargetLanguageIdsAsync(languageId))
            {
                var existing = _resourceRepository.Table.Where(resource => resource.LanguageId == id).ToList()
                    .GroupBy(resource => resource.ResourceName).ToDictionary(group => group.Key, group => group.First());

                foreach (var (key, value) in resources)
                {
                    var name = key.Trim().ToLowerInvariant();
                    if (existing.TryGetValue(name, out var resource))
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource, false);
                    }
                    else
                    {
                        resource = new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value };
                        await _resourceRepository.InsertAsync(resource, false);
                        existing[name] = resource;
                    }
                }
            }
        }

        public virtual async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.Select(name => name.Trim().ToLowerInvariant()).ToHashSet();
            await _resourceRepository.DeleteAsync(resource => names.Contains(resource.ResourceName) && (!languageId.HasValue || resource.LanguageId == languageId.Value));
        }

        #endregion
    }
}
