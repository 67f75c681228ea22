// Stand-in for nopCommerce's Nop.Services: the service interfaces the plugin calls and plain
// implementations over the stand-in's database.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The enum's values with their localized names
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));
            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }

    /// <summary>
    /// Converts stored strings to values and back
    /// </summary>
    public static class ValueConverter
    {
        public static object FromString(string value, Type type)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && type != typeof(object)
                ? converter.ConvertFromInvariantString(value)
                : JsonConvert.DeserializeObject(value, type);
        }

        public static string ToString(object value)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(value.GetType());
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0);
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings per key ("classname.property", lower case) in the database
    /// </summary>
    public class SettingService(IRepository<Setting> settingRepository) : ISettingService
    {
        protected static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        /// <summary>
        /// Loads the same values whatever storeId is given, where nopCommerce first looks for a
        /// value of that store and falls back to the shared one.
        /// </summary>
        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var stored = (await settingRepository.GetAllAsync()).ToLookup(setting => setting.Name.ToLowerInvariant());
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var setting = stored[Key(type, property.Name)].FirstOrDefault();
                if (setting != null)
                    property.SetValue(settings, Nop.Services.ValueConverter.FromString(setting.Value, property.PropertyType));
            }
            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        /// <summary>
        /// clearCache is ignored; there is no settings cache here to clear.
        /// </summary>
        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name), keySelector.Compile()(settings), storeId);

        public Task DeleteSettingAsync<T>() where T : ISettings, new() =>
            settingRepository.DeleteAsync(setting => setting.Name.StartsWith(typeof(T).Name.ToLower() + "."));

        /// <summary>
        /// storeId is ignored and the key is matched against settings of any store, unlike
        /// nopCommerce, which can fall back from the store's value to the shared one.
        /// </summary>
        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0)
        {
            key = key.ToLowerInvariant();
            var setting = (await settingRepository.GetAllAsync(query => query.Where(s => s.Name == key))).FirstOrDefault();
            return setting == null ? defaultValue : (T)Nop.Services.ValueConverter.FromString(setting.Value, typeof(T));
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0)
        {
            key = key.ToLowerInvariant();
            // The existing row is found by key alone, so a value saved for another store
            // overwrites it rather than adding a store-specific row as nopCommerce does.
            var setting = (await settingRepository.GetAllAsync(query => query.Where(s => s.Name == key))).FirstOrDefault();
            var text = Nop.Services.ValueConverter.ToString(value) ?? string.Empty;
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await settingRepository.UpdateAsync(setting);
            }
        }

        /// <summary>
        /// Does nothing here, while nopCommerce removes its cached settings.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>
    /// Attributes by entity id, key group (the entity's type name), key and store; complex values as JSON
    /// </summary>
    public class GenericAttributeService(IRepository<GenericAttribute> repository) : IGenericAttributeService
    {
        protected Task<IList<GenericAttribute>> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return repository.GetAllAsync(query => query.Where(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId));
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = (await FindAsync(entity, key, storeId)).FirstOrDefault();
            return string.IsNullOrEmpty(attribute?.Value) ? defaultValue : (TPropType)Nop.Services.ValueConverter.FromString(attribute.Value, typeof(TPropType));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = Nop.Services.ValueConverter.ToString(value);
            var attribute = (await FindAsync(entity, key, storeId)).FirstOrDefault();
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await repository.DeleteAsync(attribute);
            }
            else if (attribute == null)
                await repository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                await repository.UpdateAsync(attribute);
            }
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>
    /// Resources in the database, cached whole until they change
    /// </summary>
    public class LocalizationService(IRepository<LocaleStringResource> repository, IStaticCacheManager cacheManager) : ILocalizationService
    {
        protected static CacheKey AllKey => new("Nop.lsr.all");

        protected async Task<Dictionary<string, LocaleStringResource>> GetAllAsync()
        {
            var all = await cacheManager.GetAsync<Dictionary<string, LocaleStringResource>>(AllKey);
            if (all != null)
                return all;
            all = new(StringComparer.OrdinalIgnoreCase);
            foreach (var resource in await repository.GetAllAsync())
                all[resource.ResourceName] = resource;
            await cacheManager.SetAsync(AllKey, all);
            return all;
        }

        /// <summary>
        /// The language is never considered: one lookup serves all languages, whereas nopCommerce
        /// reads the working language's resource.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey) =>
            (await GetAllAsync()).TryGetValue(resourceKey?.Trim() ?? string.Empty, out var resource) ? resource.ResourceValue : resourceKey;

        /// <summary>
        /// A missing resource gives the value's plain ToString name, while nopCommerce splits a
        /// camel-cased name into words.
        /// </summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
            (await GetAllAsync()).TryGetValue($"Enums.{typeof(TEnum).FullName}.{enumValue}", out var resource) ? resource.ResourceValue : enumValue.ToString();

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var all = await GetAllAsync();
            var changed = false;
            foreach (var (name, value) in resources)
            {
                // A null languageId writes language 1 only, while nopCommerce adds or updates the
                // resource for each language. The existing-resource check spans all languages.
                if (!all.TryGetValue(name, out var resource))
                    await repository.InsertAsync(new LocaleStringResource { LanguageId = languageId ?? 1, ResourceName = name, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await repository.UpdateAsync(resource);
                }
                else
                    continue;
                changed = true;
            }
            //the plugin updates its resources on every view of its page: reload them only when one changed
            if (changed)
                await cacheManager.RemoveAsync(AllKey);
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            // languageId is ignored, so matching resources of every language are deleted.
            await repository.DeleteAsync(resource => resourceNames.Contains(resource.ResourceName));
            await cacheManager.RemoveAsync(AllKey);
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            // languageId is ignored here as well, and the prefix match is case-sensitive, unlike
            // the case-insensitive lookup in GetAllAsync.
            await repository.DeleteAsync(resource => resource.ResourceName.StartsWith(resourceNamePrefix));
            await cacheManager.RemoveAsync(AllKey);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>
    /// Writes the host's log table
    /// </summary>
    public class DefaultLogger(IRepository<Log> repository) : ILogger
    {
        protected Task InsertAsync(string level, string message, Exception exception, Customer customer) => repository.InsertAsync(new Log
        {
            LogLevel = level,
            ShortMessage = message,
            FullMessage = exception?.ToString(),
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        });

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Information", message, exception, customer);
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Warning", message, exception, customer);
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Error", message, exception, customer);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string ManageTaxSettings = "ManageTaxSettings";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Keeps the messages in TempData, where the admin layout shows them
    /// </summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        protected void Notify(NotifyType type, string message, bool encode)
        {
            var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
            var messages = tempData.TryGetValue(TempDataKey, out var stored) && stored is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : [];
            messages.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Awaits every consumer of the event
    /// </summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // nopCommerce logs a consumer's exception and goes on to the next consumer. Here the
            // first exception ends the loop and reaches the caller, so later consumers are not
            // run.
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}
