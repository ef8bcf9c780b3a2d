/*
 * Keeps the last resolved document for one window and counts failed jump-list lookups. The cached
 * document is returned only while it is up to date and belongs to the same window handle;
 * otherwise it is dropped and the retry count resets to zero.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    public int _retryCount;
    private CachedDocument _cachedDocument;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        this._cachedDocument =
            new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.KeepForAll);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (this._cachedDocument == null)
            return null;
        if (this._cachedDocument.IsMatchingWindow(applicationInfo))
            return this._cachedDocument.Document;
        this._cachedDocument = null;
        this._retryCount = 0;
        return null;
    }

    /// <summary>
    /// Each counted failure also drops the cached document, and the result turns true on the eighth
    /// increment since the last reset. Passing false reads the state without counting.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            this._cachedDocument = null;
            ++this._retryCount;
        }

        return this._retryCount > 7;
    }

    internal class CachedDocument(
        ApplicationInfo applicationInfo,
        DocumentInfo documentInfo,
        DocumentCacheOption cacheOption)
        : DocumentCache(applicationInfo, documentInfo, cacheOption)
    {
        /// <summary>
        /// Handle captured at construction, compared with the handle of the window being queried.
        /// </summary>
        public nint WindowHandle { get; set; } = applicationInfo.WindowHandle;

        public bool IsMatchingWindow(ApplicationInfo applicationInfo)
        {
            return this.IsUpToDate() && applicationInfo.WindowHandle.Equals(WindowHandle) &&
                   this.IsMatch(applicationInfo);
        }
    }
}
