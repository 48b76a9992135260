using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Knowledge;

/// <summary>Shared cache of the article index. Invalidate only makes the next read load it again.</summary>
public static class KnowledgeIndex
{
   /// <summary>
   /// Reads within three minutes of the last load are served from memory without asking the store.
   /// </summary>
   public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(3);
   private static readonly object Lock = new();

   /// <summary>The store the cache was loaded from. When another store asks, the cache is dropped.</summary>
   private static object? _owner;

   /// <summary>
   /// Raised after every invalidation, outside the lock, so handlers can read the cache again
   /// without deadlocking.
   /// </summary>
   public static event Action? Changed;
   private static List<KbArticle> _articles = [];
   private static DateTime _loadedAt = DateTime.MinValue;

   /// <summary>Mark the cache stale; it is read again next time.</summary>
   public static void Invalidate()
   {
      // Resetting the load time keeps the old articles visible through Cached while the next read
      // reloads them.
      lock (Lock) _loadedAt = DateTime.MinValue;
      Changed?.Invoke();
   }

   /// <summary>Current cache, even if stale. Empty for another store.</summary>
   public static IReadOnlyList<KbArticle> Cached(IConnectionStore store)
   {
      // Reference comparison: a store other than the one that loaded the cache always sees an
      // empty list.
      lock (Lock) return _owner == store ? _articles : [];
   }

   /// <summary>Returns the cache at once while it is fresh, otherwise loads it. Concurrent loads are shared.</summary>
   public static Task<List<KbArticle>> GetAsync(IMainHost host) => GetAsync(host.Db.Store);

   public static Task<List<KbArticle>> GetAsync(IConnectionStore store)
   {
      lock (Lock)
      {
         // Another store: drop everything cached for the previous one.
         if (_owner != store)
         {
            _owner = store;
            _articles = [];
            _loadedAt = DateTime.MinValue;
            // Dropping the running load means a late result from the old store cannot be handed to
            // callers of the new one.
            _loading = null;
            _unsupported = false;
         }

         // The server does not know the method; don't ask again.
         if (_unsupported)
         {
            return Task.FromResult(new List<KbArticle>());
         }

         // With the minimum load time this difference is always larger than three minutes, so an
         // invalidated cache always reloads.
         if (DateTime.UtcNow - _loadedAt < MaxAge)
         {
            return Task.FromResult(_articles);
         }

         // Callers that arrive while a load runs get the same task, so only one request goes to
         // the store at a time.
         return _loading ??= LoadAsync(store);
      }
   }

   private static async Task<List<KbArticle>> LoadAsync(IConnectionStore store)
   {
      try
      {
         var local = store;
         // The store call blocks, so it runs on the thread pool to keep the UI thread free.
         var list = await Task.Run(() => local.GetKbIndex(null));

         lock (Lock)
         {
            // If the owner changed during the load, the result is still returned to this caller
            // but not cached.
            if (_owner == store)
            {
               _articles = list;
               _loadedAt = DateTime.UtcNow;
            }
         }

         return list;
      }
      // Older servers lack the article methods; remember that and return empty.
      catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
      {
         lock (Lock) _unsupported = true;
         // Once set, every later read for this store returns empty at once until a different store
         // resets the flag.
         return [];
      }
      catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
      {
         return [];
      }
      finally
      {
         // Cleared in every case, so a failed load is retried on the next read rather than being
         // shared forever.
         lock (Lock) _loading = null;
      }
   }

   private static Task<List<KbArticle>>? _loading;
   private static bool _unsupported;
}

/// <summary>Transport, server and data errors that may arise while loading articles. They leave the list empty.</summary>
public static class KnowledgeErrors
{
   public static bool IsExpected(Exception ex) => ex is InvalidOperationException
      or UnauthorizedAccessException
      or System.Net.Http.HttpRequestException
      or IOException
      or NotSupportedException
      or ArgumentException
      or TaskCanceledException
      or ConcurrencyException
      or System.Data.Common.DbException
      or System.Text.Json.JsonException;
}
