/*
 * Supplies the classic Windows desktop networking services: a WinINet HTTP cache cleaner plus
 * factories for the TCP, UDP, WebSocket, HTTP, DNS, port-mapping and firewall objects. With a null
 * URI, ClearHttpCache enumerates every cache entry and runs each one through the private overload
 * and ShouldClear. For each match it calls back into the public overload with the entry's URL and
 * forced set to true, so every removal goes through the single-URI delete path. The factories hand
 * each object a named sub-log taken from this object's log or from the caller's arguments.
 */
using System;
using System.Runtime.InteropServices;
using Welnolin.Runtime;
using Welnolin.Runtime.Platform.Common;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
  /// <summary>
  /// Windows desktop networking: clears this product's own WinINet cache entries and creates the
  /// socket, HTTP, DNS, port-mapping and firewall helpers.
  /// </summary>
  internal sealed class _Networking : Welnolin.Runtime.Platform.Common._Networking {
    #region public .ctor, methods

    public _Networking(RuntimeObjectArgs args)
      : base(args) {
    }

    /// <summary>
    /// With a URI, deletes only that one cache entry. With null, walks the whole cache and removes
    /// entries sent with a Welnolin User-Agent. Returns false only when the single delete fails or
    /// enumeration cannot start.
    /// </summary>
    public override unsafe bool ClearHttpCache(Uri requestUri, bool forced) {
      if (p_Log.IsVerboseEnabled) {
        p_Log.Verbose(String.Format("ClearHttpCache({0}, {1})", requestUri, forced));
      }
      if (requestUri != null) {
        // The URI's string form is pinned so the native delete gets a pointer to its characters;
        // the pin lasts until the block closes, after both log calls.
        fixed (char* pUrl = requestUri.ToString()) {
          if (Win32SDK.DeleteUrlCacheEntry(pUrl)) {
            p_Log.Info(String.Format("cache cleared for URI: {0}", requestUri));
            return true;
          }
          p_Log.Info(String.Format("failed to clear cache for URI: {0}: {1}", requestUri, Win32SDK.FormatMessage()));
        }
        // A failed single delete returns false here and does not fall back to walking the whole
        // cache.
        return false;
      }
      // The buffer starts at the fixed struct size, but the native record also holds
      // variable-length strings after the struct. When more room is needed, the API reports the
      // required size by rewriting entryBufferSize.
      var entryBufferSize = (uint)sizeof(Win32SDK.INTERNET_CACHE_ENTRY_INFO);
      // Starts at 1 to count the entry returned by the first-entry call; each successful
      // next-entry call adds one more.
      var entryCount = 1U;
      var removedCount = 0U;
      // This call passes no buffer and serves to detect an empty cache through the last error. On
      // a non-empty cache it fails for lack of a buffer and may raise entryBufferSize to the size
      // the first entry needs.
      var enumHandle = Win32SDK.FindFirstUrlCacheEntryEx(null, 0U, MagicConstants.UINT_MAX, 0L, null, &entryBufferSize, null, null, null);
      if (Win32SDK.GetLastError() == Win32SDK.ERROR_NO_MORE_ITEMS) {
        p_Log.Info("no items found in HTTP cache; it is empty");
        return true;
      }
      // Both bounds are in FILETIME units (100 ns ticks since 1601, UTC), so they compare directly
      // with an entry's ExpireTime. They are computed once, so every entry in this pass is judged
      // against the same window from now to one year ahead.
      var ageNow = DateTime.UtcNow.ToFileTimeUtc();
      var maxAge = DateTime.UtcNow.AddYears(1).ToFileTimeUtc();
      p_Log.Info(String.Format("attempting to remove all Welnolin related HTTP cache entries; forced: {0}", forced));
      var pEntryInfo = Marshal.AllocHGlobal((int)entryBufferSize);
      try {
        var entryInfo = (Win32SDK.INTERNET_CACHE_ENTRY_INFO*)pEntryInfo;
        enumHandle = Win32SDK.FindFirstUrlCacheEntryEx(null, 0U, MagicConstants.UINT_MAX, 0L, entryInfo, &entryBufferSize, null, null, null);
        if (enumHandle == null) {
          p_Log.Info("failed to retreive first cache entry: " + Win32SDK.FormatMessage());
          return false;
        }
        // Keeps the real capacity, because every call overwrites entryBufferSize with the size of
        // the entry it returned or needs. Restoring it before each next-entry call tells the API
        // how large the buffer actually is.
        var currentBufferSize = entryBufferSize;
        try {
          if (ClearHttpCache(entryInfo, forced, ageNow, maxAge)) {
            ++removedCount;
          }
          for (;;) {
            entryBufferSize = currentBufferSize;
            if (Win32SDK.FindNextUrlCacheEntryEx(enumHandle, entryInfo, &entryBufferSize, null, null, null)) {
              if (ClearHttpCache(entryInfo, forced, ageNow, maxAge)) {
                ++removedCount;
              }
              ++entryCount;
              continue;
            }
            var savedError = Win32SDK.GetLastError();
            // A too-small buffer is grown to the size the API reported and the call is retried.
            // dwStructSize has to be written again into the new allocation.
            if (savedError == Win32SDK.ERROR_INSUFFICIENT_BUFFER) {
              currentBufferSize = entryBufferSize;
              pEntryInfo = Marshal.ReAllocHGlobal(pEntryInfo, new IntPtr(entryBufferSize));
              entryInfo = (Win32SDK.INTERNET_CACHE_ENTRY_INFO*)pEntryInfo.ToPointer();
              entryInfo->dwStructSize = (uint)sizeof(Win32SDK.INTERNET_CACHE_ENTRY_INFO);
              continue;
            }
            // Both of these codes end the walk normally. Any other code is logged as a warning,
            // and all three cases still make the method return true.
            if (savedError == Win32SDK.ERROR_FILE_NOT_FOUND) {
              p_Log.Verbose("end of list (ERROR_FILE_NOT_FOUND)");
            } else if (savedError == Win32SDK.ERROR_NO_MORE_ITEMS) {
              p_Log.Verbose("end of list (ERROR_NO_MORE_ITEMS)");
            } else {
              p_Log.Warn(String.Concat(savedError.ToString(), ": ", Win32SDK.FormatMessage(savedError)));
            }
            break;
          }
        }
        finally {
          // The enumeration handle is released in its own finally, before the outer finally frees
          // the buffer, even if a per-entry delete throws.
          Win32SDK.FindCloseUrlCache(enumHandle);
        }
      }
      finally {
        if (pEntryInfo != IntPtr.Zero) {
          Marshal.FreeHGlobal(pEntryInfo);
        }
        // The summary is logged on every path through the outer try, including the false return
        // for a failed first entry, which reports one processed entry.
        p_Log.Info(String.Format("{0} cache entries processed; {1} removed", entryCount, removedCount));
      }
      return true;
    }

    public override Welnolin.Net.FirewallManager CreateFirewallManager(RuntimeObjectArgs args) {
      return new _Net._FirewallManager(args["Firewall"]);
    }

    public override HttpClient CreateHttpClient() {
      return new Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net20._Net20HttpClient(p_Log["_Net20HttpClient"]);
    }

    public override Welnolin.Net.TcpSocket CreateTcpSocket(Welnolin.Net.AF af, Welnolin.Net.TcpSocketDataHandler dataHandler) {
      // Each socket gets fresh arguments made from this object's named sub-log and its
      // synchronization context.
      return new _Net._TcpSocket(new RuntimeObjectArgs(p_Log["TcpSocket"], p_SynchronizationContext), af, dataHandler);
    }

    public override Welnolin.Net.UdpSocket CreateUdpSocket(Welnolin.Net.AF af, Welnolin.Net.UdpSocketDataHandler dataHandler) {
      return new _Net._UdpSocket(new RuntimeObjectArgs(p_Log["UDP"], p_SynchronizationContext), af, dataHandler);
    }

    public override Welnolin.Web.Sockets.WebSocketClient CreateWebSocketClient(Welnolin.Web.Sockets.WebSocketMessageHandler messageHandler, Welnolin.Web.Sockets.WebSocketClientOptions options) {
      Welnolin.Constraints.NotNull(messageHandler, "messageHandler");
      // Only an explicit true for SupportWindowsAuthentication selects the common-platform client;
      // null or false defers to the base factory.
      if (options.SupportWindowsAuthentication.HasValue && options.SupportWindowsAuthentication.Value) {
        return new Welnolin.Runtime.Platform.Common._Web._Sockets._WebSocketClient(p_Log["_WebSocketClient"], messageHandler);
      }
      return base.CreateWebSocketClient(messageHandler, options);
    }

    #endregion
    #region protected methods

    protected override Welnolin.Net.DnsClient CreateDnsClient(RuntimeObjectArgs args) {
      return new _Net._DnsClient(args["DNS"]);
    }

    protected override Welnolin.Net.PortMapper CreatePortMapper(RuntimeObjectArgs args) {
      return new _Net._NATUPNPLibPortMapper(args.Log["_NATUPNPLibPortMapper"]);
    }

    #endregion
    #region private methods

    /// <summary>
    /// Bridges the enumeration to the single-URI path: a matching entry's source URL is parsed as
    /// an absolute URI and deleted through the public overload, and the result decides whether
    /// removedCount grows. An unparseable URL is logged and counts as not removed.
    /// </summary>
    private unsafe bool ClearHttpCache(Win32SDK.INTERNET_CACHE_ENTRY_INFO* info, bool forced, long ageNow, long maxAge) {
      if (ShouldClear(info, forced, ageNow, maxAge)) {
        var url = new String(info->lpszSourceUrlName);
        Uri requestUri;
        if (Uri.TryCreate(url, UriKind.Absolute, out requestUri)) {
          return ClearHttpCache(requestUri, true);
        }
        p_Log.Warn("failed to parse URL for removal: " + url);
      }
      return false;
    }

    /// <summary>
    /// Only normal entries that are neither cookies nor history and that carry stored headers
    /// qualify. Without forced, an entry expiring after now but less than a year ahead is kept, so
    /// an entry due next week survives. An expiry of zero, in the past, or a year or more out still
    /// goes on to the header check.
    /// </summary>
    private unsafe bool ShouldClear(Win32SDK.INTERNET_CACHE_ENTRY_INFO* info, bool forced, long ageNow, long maxAge) {
      if ((info->CacheEntryType & 0x00000001U) == 0 // NORMAL_CACHE_ENTRY
        || ((info->CacheEntryType & 0x00300000U) != 0) // COOKIE_CACHE_ENTRY | URLHISTORY_CACHE_ENTRY
        || (info->lpHeaderInfo == null)) {
        return false;
      }
      if (!forced) {
        var expireDate = unchecked(info->ExpireTime);
        // Rebuilds the 64-bit FILETIME by shifting the high 32 bits up and adding the low half.
        var expireAge = (long)((((long)expireDate.dwHighDateTime) << 32) + expireDate.dwLowDateTime);
        if ((expireAge > 0) && (expireAge > ageNow) && (expireAge < maxAge)) {
          return false;
        }
      }
      // check if the followig response header exists: User-Agent: Welnolin
      using (var reader = new System.IO.StringReader(new String(info->lpHeaderInfo))) {
        string line;
        // A header line matches when the text before its first colon contains user-agent in any
        // letter case and the text after it contains the product token, compared case-sensitively.
        // Lines with no colon, or starting with one, are skipped.
        while ((line = reader.ReadLine()) != null) {
          var colonIndex = line.IndexOf(':');
          if ((colonIndex > 0)
            && line.Substring(0, colonIndex).ToLower().Contains("user-agent")
            && line.Substring(colonIndex + 1).Trim().Contains("Welnolin")) {
            return true;
          }
        }
      }
      return false;
    }

    #endregion
  }
}
