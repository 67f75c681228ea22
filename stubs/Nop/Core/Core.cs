// Stand-in for nopCommerce's Nop.Core: the base types, helpers, cache, events and engine context
// that the plugin calls, in their plainest working form.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;

namespace Nop.Core
{
    /// <summary>
    /// Base class of every entity kept in the database
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// nopCommerce's IPagedList also has TotalPages, HasPreviousPage and HasNextPage, which
        /// this stub leaves out. Only the index, size and total count are given.
        /// </summary>
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }

        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength) =>
            string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var all = source.ToList();
            PageIndex = pageIndex;
            PageSize = Math.Max(pageSize, 1);
            TotalCount = all.Count;
            AddRange(all.Skip(PageIndex * PageSize).Take(PageSize));
        }

        public PagedList(IList<T> page, int pageIndex, int pageSize, int totalCount) : base(page)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a class whose properties are kept by ISettingService
    /// </summary>
    public interface ISettings { }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) => Key = key;

        public string Key { get; set; }

        /// <summary>
        /// Minutes
        /// </summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>
    /// In-memory cache
    /// </summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        protected readonly ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new();

        /// <summary>
        /// Parameters go into string.Format as they are, so an entity parameter prints as its type
        /// name. nopCommerce first converts parameters, turning entities into their Id.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters ?? [])) { CacheTime = cacheKey.CacheTime };

        /// <summary>
        /// An entry past its time is only hidden on read and stays in the dictionary until it is
        /// set again or removed. The memory cache behind nopCommerce's manager drops expired
        /// entries itself.
        /// </summary>
        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
            Task.FromResult(_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow && item.Value is T value ? value : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data != null && key.CacheTime > 0)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(cacheKeyParameters?.Length > 0 ? string.Format(cacheKey.Key, cacheKeyParameters) : cacheKey.Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters?.Length > 0 ? string.Format(prefix, prefixParameters) : prefix;
            foreach (var key in _items.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Events
{
    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Gives static code the services of the current request (or of the current operation's scope)
    /// </summary>
    public class EngineContext
    {
        public static EngineContext Current { get; } = new();

        public IServiceProvider ServiceProvider { get; set; }

        public AsyncLocal<IServiceProvider> Scope { get; } = new();

        /// <summary>
        /// A service that is not registered throws here, while nopCommerce's Resolve returns null.
        /// A provider put in Scope comes before the request's services.
        /// </summary>
        public T Resolve<T>() => (Scope.Value
            ?? ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? ServiceProvider).GetRequiredService<T>();
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Maps virtual paths ("~/App_Data/...") to the host's folders
    /// </summary>
    public interface INopFileProvider
    {
        string MapPath(string path);
    }
}

namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
