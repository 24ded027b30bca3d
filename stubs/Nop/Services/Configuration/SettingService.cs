// Stand-in for nopCommerce (Nop.Services.Configuration): settings stored as "typename.propertyname" (lowercase)
// per store, store 0 holding the shared value that other stores fall back to.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Core.Domain.Configuration
{
    /// <summary>One stored setting value</summary>
    public partial class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Services.Configuration
{
    public static partial class NopSettingsDefaults
    {
        /// <summary>Prefix of every cached settings entry</summary>
        public const string SettingsPrefix = "Nop.setting.";

        /// <summary>Prefix of the cached settings of one store</summary>
        public const string SettingsByStore = "Nop.setting.bystore.";

        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", SettingsPrefix);
    }

    public partial interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    public partial class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        #region Utilities

        protected static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        protected static IEnumerable<PropertyInfo> GetProperties(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);

        /// <summary>
        /// Reads go straight to the repository in this stub, so this class never reads the cache it
        /// clears; nopCommerce serves setting reads from a cached dictionary of all settings.
        /// </summary>
        protected virtual Setting GetStored(string key, int storeId)
        {
            key = key.Trim().ToLowerInvariant();
            return _settingRepository.Table.FirstOrDefault(setting => setting.Name == key && setting.StoreId == storeId);
        }

        /// <summary>Value of the store, else of store 0; null when neither is stored</summary>
        protected virtual Setting FindWithFallback(string key, int storeId)
            => GetStored(key, storeId) ?? (storeId > 0 ? GetStored(key, 0) : null);

        #endregion

        #region Methods

        public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            var text = ValueConverter.ToText(value) ?? string.Empty;
            var setting = GetStored(key, storeId);
            if (setting is null)
                await _settingRepository.InsertAsync(new Setting { Name = key.Trim().ToLowerInvariant(), Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }

            if (clearCache)
                await ClearCacheAsync();
        }

        public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
            => (T)await LoadSettingAsync(typeof(T), storeId);

        public virtual Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in GetProperties(type))
            {
                var setting = FindWithFallback(GetKey(type, property.Name), storeId);
                if (setting is null)
                    continue;

                try
                {
                    property.SetValue(settings, ValueConverter.FromText(setting.Value, property.PropertyType));
                }
                catch (Exception exception) when (exception is FormatException or ArgumentException or NotSupportedException or OverflowException)
                {
                    //a value that no longer fits the property keeps the default
                }
            }

            return Task.FromResult(settings);
        }

        public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId, false);

            await ClearCacheAsync();
        }

        public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            await SetSettingAsync(GetSettingKey(settings, keySelector), keySelector.Compile()(settings), storeId, clearCache);
        }

        public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public virtual Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => Task.FromResult(GetStored(GetSettingKey(settings, keySelector), storeId) is not null);

        public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = GetProperties(typeof(T)).Select(property => GetKey(typeof(T), property.Name)).ToList();
            var settings = _settingRepository.Table.Where(setting => keys.Contains(setting.Name)).ToList();
            await _settingRepository.DeleteAsync(settings);
            await ClearCacheAsync();
        }

        public virtual async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var setting = GetStored(GetSettingKey(settings, keySelector), storeId);
            if (setting is not null)
                await _settingRepository.DeleteAsync(setting);

            await ClearCacheAsync();
        }

        public virtual async Task ClearCacheAsync()
        {
            await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsPrefix);
        }

        public virtual string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new()
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
                throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));

            // The key comes back lowercased in this stub; nopCommerce returns it as
            // "TypeName.PropertyName" in the names' own casing and lowercases it only when storing
            // or looking up a setting.
            return GetKey(typeof(TSettings), property.Name);
        }

        #endregion
    }
}
